// Stand-in for DevExpress.Data.Filtering.UnaryOperator (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public class UnaryOperator : CriteriaOperator
{
    public UnaryOperator() { }
    public UnaryOperator(UnaryOperatorType operatorType, CriteriaOperator operand) { OperatorType = operatorType; Operand = operand; }
    public UnaryOperatorType OperatorType { get; set; }
    public CriteriaOperator Operand { get; set; }
    public override string ToString() => OperatorType switch
    {
        UnaryOperatorType.Not => "Not " + Text(Operand),
        UnaryOperatorType.IsNull => Text(Operand) + " Is Null",
        UnaryOperatorType.Minus => "-" + Text(Operand),
        UnaryOperatorType.Plus => "+" + Text(Operand),
        _ => "~" + Text(Operand)
    };
}
