// Stand-in for DevExpress.Data.Filtering.GroupOperator (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public class GroupOperator : CriteriaOperator
{
    public GroupOperator() { }
    public GroupOperator(GroupOperatorType type, params CriteriaOperator[] operands) { OperatorType = type; Operands.AddRange(operands); }
    public GroupOperatorType OperatorType { get; set; }
    public CriteriaOperatorCollection Operands { get; } = new CriteriaOperatorCollection();
    public override string ToString() => "(" + string.Join(OperatorType == GroupOperatorType.And ? " And " : " Or ", Operands.Select(Text)) + ")";
}
