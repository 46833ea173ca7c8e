// Stand-in for DevExpress.DashboardCommon.DashboardParameterCollection (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardParameterCollection : List<DashboardParameter>
{
    public DashboardParameter this[string name] => this.FirstOrDefault(p => p.Name == name);
    public bool Remove(string name) => RemoveAll(p => p.Name == name) > 0;
}
