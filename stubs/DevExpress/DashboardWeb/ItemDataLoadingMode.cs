// Stand-in for DevExpress.DashboardWeb.ItemDataLoadingMode (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public enum ItemDataLoadingMode
{
    Always, OnDemand
}
