// Stand-in for DevExpress.DashboardWeb.MobileLayoutMode (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public enum MobileLayoutMode
{
    Auto, Always, Never, Disabled, AppTouchLayout
}
