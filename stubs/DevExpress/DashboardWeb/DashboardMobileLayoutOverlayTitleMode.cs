// Stand-in for DevExpress.DashboardWeb.DashboardMobileLayoutOverlayTitleMode (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public enum DashboardMobileLayoutOverlayTitleMode
{
    Auto, Compatible, Hidden
}
