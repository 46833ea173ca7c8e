// Stand-in for DevExpress.DashboardCommon.ChartPane (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class ChartPane
{
    public string Name { get; set; }
    public List<ChartSeries> Series { get; } = new List<ChartSeries>();
}
