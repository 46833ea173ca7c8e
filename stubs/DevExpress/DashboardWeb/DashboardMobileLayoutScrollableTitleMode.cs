// Stand-in for DevExpress.DashboardWeb.DashboardMobileLayoutScrollableTitleMode (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public enum DashboardMobileLayoutScrollableTitleMode
{
    Auto, EnableInNormalState, Hidden
}
