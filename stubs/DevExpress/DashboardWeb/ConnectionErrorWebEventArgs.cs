// Stand-in for DevExpress.DashboardWeb.ConnectionErrorWebEventArgs (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public class ConnectionErrorWebEventArgs : EventArgs
{
    public string DashboardId { get; set; }
    public string DataSourceName { get; set; }
    public string ConnectionName { get; set; }
    public Exception Exception { get; set; }
    public bool Handled { get; set; }
    public bool Cancel { get; set; }
}
