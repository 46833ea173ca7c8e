// Stand-in for DevExpress.DashboardCommon.DashboardItemCollection (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardItemCollection : List<DashboardItem>
{
    public DashboardItem this[string componentName] => this.FirstOrDefault(d => d.ComponentName == componentName);
}
