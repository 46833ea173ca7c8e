// Stand-in for DevExpress.DashboardCommon.DashboardParameter (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardParameter : DevExpress.Data.IParameter
{
    public DashboardParameter() { }
    public DashboardParameter(string name, Type type, object value) { Name = name; Type = type; Value = value; }
    public string Name { get; set; }
    public Type Type { get; set; } = typeof(string);
    public object Value { get; set; }
    public string Description { get; set; }
    public bool Visible { get; set; } = true;
    public bool AllowMultiselect { get; set; }
    public object LookUpSettings { get; set; }
}
