// Stand-in for DevExpress.DashboardCommon.ChoroplethMap (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class ChoroplethMap
{
    public string Name { get; set; }
    public ValueMap ValueMap { get; set; }
}
