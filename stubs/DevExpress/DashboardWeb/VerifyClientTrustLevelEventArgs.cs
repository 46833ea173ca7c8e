// Stand-in for DevExpress.DashboardWeb.VerifyClientTrustLevelEventArgs (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public class VerifyClientTrustLevelEventArgs : EventArgs
{
    public ClientTrustLevel ClientTrustLevel { get; set; } = ClientTrustLevel.Restricted;
}
