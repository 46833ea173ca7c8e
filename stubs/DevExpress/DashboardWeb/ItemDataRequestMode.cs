// Stand-in for DevExpress.DashboardWeb.ItemDataRequestMode (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public enum ItemDataRequestMode
{
    SeparateRequests, BatchRequests
}
