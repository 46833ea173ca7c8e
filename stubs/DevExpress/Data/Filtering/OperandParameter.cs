// Stand-in for DevExpress.Data.Filtering.OperandParameter (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public class OperandParameter : OperandValue
{
    public OperandParameter() { }
    public OperandParameter(string parameterName) { ParameterName = parameterName; }
    public OperandParameter(string parameterName, object value) : base(value) { ParameterName = parameterName; }
    public string ParameterName { get; set; }
    public override string ToString() => string.IsNullOrEmpty(ParameterName) ? base.ToString() : "?" + ParameterName;
}
