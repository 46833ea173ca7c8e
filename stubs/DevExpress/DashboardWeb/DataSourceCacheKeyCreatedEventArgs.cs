// Stand-in for DevExpress.DashboardWeb.DataSourceCacheKeyCreatedEventArgs (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public class DataSourceCacheKeyCreatedEventArgs : EventArgs
{
    public DataSourceCacheKey Key { get; } = new DataSourceCacheKey();
    public bool InvalidateCachedData { get; set; }
}
