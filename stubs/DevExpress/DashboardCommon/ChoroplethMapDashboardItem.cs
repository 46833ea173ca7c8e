// Stand-in for DevExpress.DashboardCommon.ChoroplethMapDashboardItem (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class ChoroplethMapDashboardItem : DataDashboardItem
{
    public List<ChoroplethMap> Maps { get; } = new List<ChoroplethMap>();
    internal override string XmlName => "ChoroplethMap";
}
