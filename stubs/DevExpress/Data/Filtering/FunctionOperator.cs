// Stand-in for DevExpress.Data.Filtering.FunctionOperator (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public class FunctionOperator : CriteriaOperator
{
    public FunctionOperator() { }
    public FunctionOperator(FunctionOperatorType type, params CriteriaOperator[] operands) { OperatorType = type; Operands.AddRange(operands); }
    public FunctionOperatorType OperatorType { get; set; }
    public CriteriaOperatorCollection Operands { get; } = new CriteriaOperatorCollection();
    public override string ToString()
    {
        if (OperatorType == FunctionOperatorType.Custom || OperatorType == FunctionOperatorType.CustomNonDeterministic)
            return (Operands.FirstOrDefault() as OperandValue)?.Value + "(" + string.Join(", ", Operands.Skip(1).Select(Text)) + ")";
        return OperatorType + "(" + string.Join(", ", Operands.Select(Text)) + ")";
    }
}
