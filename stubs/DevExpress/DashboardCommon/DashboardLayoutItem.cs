// Stand-in for DevExpress.DashboardCommon.DashboardLayoutItem (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardLayoutItem : DashboardLayoutNode
{
    public DashboardLayoutItem() { }
    public DashboardLayoutItem(DashboardItem dashboardItem) { DashboardItem = dashboardItem; }
    public DashboardLayoutItem(DashboardItem dashboardItem, double weight) { DashboardItem = dashboardItem; Weight = weight; }
    public DashboardItem DashboardItem { get; set; }
}
