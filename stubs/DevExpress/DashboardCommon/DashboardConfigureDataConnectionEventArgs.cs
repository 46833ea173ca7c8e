// Stand-in for DevExpress.DashboardCommon.DashboardConfigureDataConnectionEventArgs (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardConfigureDataConnectionEventArgs : DevExpress.DataAccess.Sql.ConfigureDataConnectionEventArgs
{
    public string DataSourceName { get; set; }
}
