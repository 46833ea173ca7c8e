// Stand-in for DevExpress.DashboardCommon.DataLoadingError (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DataLoadingError
{
    public DataLoadingError(string dataSourceName, Exception innerException) { DataSourceName = dataSourceName; InnerException = innerException; }
    public string DataSourceName { get; }
    public Exception InnerException { get; }
}
