// Stand-in for DevExpress.DashboardWeb.ConfigureDataReloadingTimeoutWebEventArgs (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public class ConfigureDataReloadingTimeoutWebEventArgs : EventArgs
{
    public string DashboardId { get; set; }
    public TimeSpan DataReloadingTimeout { get; set; }
}
