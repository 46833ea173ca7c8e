// Stand-in for DevExpress.DashboardCommon.DashboardLayoutNode (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public abstract class DashboardLayoutNode
{
    public double Weight { get; set; } = 1;
}
