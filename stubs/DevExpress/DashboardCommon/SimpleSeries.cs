// Stand-in for DevExpress.DashboardCommon.SimpleSeries (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class SimpleSeries : ChartSeries
{
    public SimpleSeries() { }
    public SimpleSeries(Measure value) { Value = value; }
    public SimpleSeries(SimpleSeriesType seriesType) { SeriesType = seriesType; }
    public Measure Value { get; set; }
    public SimpleSeriesType SeriesType { get; set; }
}
