/*
 * Declares what an expression evaluator needs from its host: field values, parameter values, and
 * aggregates over an expression node.
 */
using System.Dynamic;
using System.Text.Json;

namespace TelleNo.Architecture.Web.Controllers
{
    public interface IExpressionContextV8
    {
        object GetField(string name);
        object GetParameter(string name);
        object Aggregate(string function, ExpressionNodeV8 argument);
    }
}
