// Stand-in for DevExpress.DashboardCommon.DataSourceCollection (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DataSourceCollection : List<IDashboardDataSource>
{
    public bool Remove(string name) => RemoveAll(d => d.Name == name) > 0;
    public bool ContainsName(string name) => this.Any(d => d.Name == name);
    public IDashboardDataSource this[string componentName] => this.FirstOrDefault(d => d.ComponentName == componentName);
}
