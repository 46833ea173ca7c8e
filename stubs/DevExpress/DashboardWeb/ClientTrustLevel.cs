// Stand-in for DevExpress.DashboardWeb.ClientTrustLevel (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public enum ClientTrustLevel
{
    Restricted, Full
}
