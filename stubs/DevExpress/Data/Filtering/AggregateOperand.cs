// Stand-in for DevExpress.Data.Filtering.AggregateOperand (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public class AggregateOperand : CriteriaOperator
{
    public AggregateOperand() { }
    public AggregateOperand(OperandProperty collectionProperty, CriteriaOperator aggregatedExpression, Aggregate type, CriteriaOperator condition) { CollectionProperty = collectionProperty; AggregatedExpression = aggregatedExpression; AggregateType = type; Condition = condition; }
    public OperandProperty CollectionProperty { get; set; }
    public CriteriaOperator AggregatedExpression { get; set; }
    public Aggregate AggregateType { get; set; }
    public CriteriaOperator Condition { get; set; }
    public string CustomAggregateName { get; set; }
    public bool IsTopLevel => CollectionProperty == null;
    public override string ToString()
    {
        string head = CollectionProperty == null ? "" : CollectionProperty + (Condition == null ? "" : "[" + Condition + "]") + ".";
        string name = AggregateType == Aggregate.Custom ? CustomAggregateName : AggregateType.ToString();
        return head + name + "(" + (AggregatedExpression == null ? "" : AggregatedExpression.ToString()) + ")";
    }
}
