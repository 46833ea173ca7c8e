// Stand-in for DevExpress.DashboardCommon.DashboardTitle (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardTitle
{
    public string Text { get; set; }
    public bool Visible { get; set; } = true;
}
