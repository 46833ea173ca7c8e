// Stand-in for DevExpress.DashboardWeb.DataLoadingWebEventArgs (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public class DataLoadingWebEventArgs : EventArgs
{
    public string DashboardId { get; set; }
    public string DataSourceName { get; set; }
    public string DataSourceComponentName { get; set; }
    public object Data { get; set; }
}
