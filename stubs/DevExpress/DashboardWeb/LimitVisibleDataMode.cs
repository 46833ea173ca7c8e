// Stand-in for DevExpress.DashboardWeb.LimitVisibleDataMode (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public enum LimitVisibleDataMode
{
    None, Designer, DesignerAndViewer, Detail, MasterAndDetail
}
