// Stand-in for DevExpress.DashboardWeb.ConfigureDataConnectionWebEventArgs (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public class ConfigureDataConnectionWebEventArgs : DevExpress.DashboardCommon.DashboardConfigureDataConnectionEventArgs
{
    public string DashboardId { get; set; }
}
