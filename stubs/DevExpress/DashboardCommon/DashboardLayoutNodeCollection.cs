// Stand-in for DevExpress.DashboardCommon.DashboardLayoutNodeCollection (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardLayoutNodeCollection : List<DashboardLayoutNode>
{
}
