/*
 * Query shape carrying an expression tree and the provider that creates and executes it.
 */
using System.Linq.Expressions;

namespace AzureCognitiveSearch.Abstractions;

public interface IAzureQueryable<TSource>
{
    Expression Expression { get; }
    IAzureQueryProvider Provider { get; }
    Type Type { get; }
}
