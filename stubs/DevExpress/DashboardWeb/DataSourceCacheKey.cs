// Stand-in for DevExpress.DashboardWeb.DataSourceCacheKey (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public class DataSourceCacheKey
{
    public Dictionary<string, string> CustomData { get; } = new Dictionary<string, string>();
}
