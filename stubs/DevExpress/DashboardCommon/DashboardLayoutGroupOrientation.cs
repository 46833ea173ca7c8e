// Stand-in for DevExpress.DashboardCommon.DashboardLayoutGroupOrientation (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public enum DashboardLayoutGroupOrientation
{
    Horizontal, Vertical
}
