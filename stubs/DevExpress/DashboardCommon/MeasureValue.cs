// Stand-in for DevExpress.DashboardCommon.MeasureValue (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class MeasureValue
{
    public object Value { get; set; }
    public string DisplayText { get; set; }
}
