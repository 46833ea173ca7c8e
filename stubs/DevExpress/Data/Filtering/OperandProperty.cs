// Stand-in for DevExpress.Data.Filtering.OperandProperty (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public class OperandProperty : CriteriaOperator
{
    public OperandProperty() { }
    public OperandProperty(string propertyName) { PropertyName = propertyName; }
    public string PropertyName { get; set; }
    public override string ToString() => "[" + PropertyName + "]";
}
