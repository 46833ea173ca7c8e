// Stand-in for DevExpress.DashboardCommon.ViewerData.DimensionValue (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon.ViewerData;

public class DimensionValue
{
    public object Value { get; set; }
    public string DisplayText { get; set; }
}
