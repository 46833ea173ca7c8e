// Stand-in for DevExpress.Data.Filtering.InOperator (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public class InOperator : CriteriaOperator
{
    public InOperator() { }
    public InOperator(CriteriaOperator leftOperand, IEnumerable<CriteriaOperator> operands) { LeftOperand = leftOperand; Operands.AddRange(operands); }
    public CriteriaOperator LeftOperand { get; set; }
    public CriteriaOperatorCollection Operands { get; } = new CriteriaOperatorCollection();
    public override string ToString() => Text(LeftOperand) + " In (" + string.Join(", ", Operands.Select(Text)) + ")";
}
