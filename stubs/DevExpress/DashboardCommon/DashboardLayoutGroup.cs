// Stand-in for DevExpress.DashboardCommon.DashboardLayoutGroup (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardLayoutGroup : DashboardLayoutNode
{
    public DashboardLayoutGroup() { }
    public DashboardLayoutGroup(DashboardLayoutGroupOrientation orientation, double weight, params DashboardLayoutNode[] childNodes) { Orientation = orientation; Weight = weight; ChildNodes.AddRange(childNodes); }
    public DashboardLayoutGroupOrientation Orientation { get; set; }
    public DashboardItem DashboardItem { get; set; }
    public DashboardLayoutNodeCollection ChildNodes { get; } = new DashboardLayoutNodeCollection();
}
