// Stand-in for DevExpress.DashboardCommon.DashboardParameterState (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardParameterState
{
    public DashboardParameterState() { }
    public DashboardParameterState(string name, object value, Type type) { Name = name; Value = value; Type = type; }
    public string Name { get; set; }
    public object Value { get; set; }
    public Type Type { get; set; }
}
