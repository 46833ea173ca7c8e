// Stand-in for DevExpress.Data.Filtering.BinaryOperator (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public class BinaryOperator : CriteriaOperator
{
    public BinaryOperator() { }
    public BinaryOperator(CriteriaOperator leftOperand, CriteriaOperator rightOperand, BinaryOperatorType type) { LeftOperand = leftOperand; RightOperand = rightOperand; OperatorType = type; }
    public CriteriaOperator LeftOperand { get; set; }
    public CriteriaOperator RightOperand { get; set; }
    public BinaryOperatorType OperatorType { get; set; }
    public override string ToString()
    {
        string op = OperatorType switch
        {
            BinaryOperatorType.Equal => "=", BinaryOperatorType.NotEqual => "<>", BinaryOperatorType.Greater => ">", BinaryOperatorType.Less => "<",
            BinaryOperatorType.LessOrEqual => "<=", BinaryOperatorType.GreaterOrEqual => ">=", BinaryOperatorType.Like => "Like",
            BinaryOperatorType.BitwiseAnd => "&", BinaryOperatorType.BitwiseOr => "|", BinaryOperatorType.BitwiseXor => "^",
            BinaryOperatorType.Divide => "/", BinaryOperatorType.Modulo => "%", BinaryOperatorType.Multiply => "*", BinaryOperatorType.Plus => "+", _ => "-"
        };
        // Each node prints wrapped in parentheses, even at the top level; DevExpress's ToString
        // adds them only where precedence needs them.
        return "(" + Text(LeftOperand) + " " + op + " " + Text(RightOperand) + ")";
    }
}
