// Stand-in for DevExpress.DashboardCommon.SelectAllValues (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class SelectAllValues
{
}
