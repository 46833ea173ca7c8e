// Stand-in for DevExpress.DashboardCommon.ChartSeries (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public abstract class ChartSeries
{
    public string Name { get; set; }
}
