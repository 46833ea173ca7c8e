// Stand-in for DevExpress.Data.Filtering.CriteriaOperator (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public abstract class CriteriaOperator
{
    public static CriteriaOperator Parse(string criteria, params object[] parameters) => string.IsNullOrWhiteSpace(criteria) ? null : new CriteriaParser(criteria, parameters).ParseAll();
    // A deep copy node by node: values keep their type (a decimal stays decimal, 1E-05 needs no re-parse).
    public static CriteriaOperator Clone(CriteriaOperator op) => op switch
    {
        null => null,
        OperandParameter p => new OperandParameter(p.ParameterName, p.Value),
        OperandValue v => new OperandValue(v.Value),
        OperandProperty p => new OperandProperty(p.PropertyName),
        BinaryOperator b => new BinaryOperator(Clone(b.LeftOperand), Clone(b.RightOperand), b.OperatorType),
        UnaryOperator u => new UnaryOperator(u.OperatorType, Clone(u.Operand)),
        BetweenOperator b => new BetweenOperator(Clone(b.TestExpression), Clone(b.BeginExpression), Clone(b.EndExpression)),
        InOperator i => new InOperator(Clone(i.LeftOperand), i.Operands.Select(Clone)),
        GroupOperator g => new GroupOperator(g.OperatorType, g.Operands.Select(Clone).ToArray()),
        FunctionOperator f => new FunctionOperator(f.OperatorType, f.Operands.Select(Clone).ToArray()),
        AggregateOperand a => new AggregateOperand((OperandProperty)Clone(a.CollectionProperty), Clone(a.AggregatedExpression), a.AggregateType, Clone(a.Condition)) { CustomAggregateName = a.CustomAggregateName },
        _ => Parse(op.ToString())
    };
    public string LegacyToString() => ToString();
    public abstract override string ToString();
    internal static string Text(CriteriaOperator op) => op?.ToString() ?? "null";
}
