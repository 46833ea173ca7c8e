// Stand-in for DevExpress.DashboardCommon.TabContainerDashboardItem (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class TabContainerDashboardItem : DashboardItem
{
    internal override string XmlName => "TabContainer";
}
