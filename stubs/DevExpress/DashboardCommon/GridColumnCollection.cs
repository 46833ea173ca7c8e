// Stand-in for DevExpress.DashboardCommon.GridColumnCollection (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class GridColumnCollection : List<GridColumnBase>
{
}
