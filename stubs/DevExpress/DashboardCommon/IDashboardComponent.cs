// Stand-in for DevExpress.DashboardCommon.IDashboardComponent (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public interface IDashboardComponent
{
    string ComponentName { get; set; }
}
