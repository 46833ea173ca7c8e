// Stand-in for DevExpress.DashboardCommon.CalculatedField (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class CalculatedField
{
    public CalculatedField() { }
    public CalculatedField(string name, string expression) { Name = name; Expression = expression; }
    public string Name { get; set; }
    public string Expression { get; set; }
    public string DataMember { get; set; }
    public CalculatedFieldType DataType { get; set; } = CalculatedFieldType.Auto;
}
