// Stand-in for DevExpress.DashboardWeb.WorkingMode (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public enum WorkingMode
{
    Designer, Viewer, ViewerOnly, View
}
