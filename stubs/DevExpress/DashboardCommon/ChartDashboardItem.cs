// Stand-in for DevExpress.DashboardCommon.ChartDashboardItem (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

/// <summary>
/// Only SimpleSeries values count as measures; DevExpress also counts other series types.
/// </summary>
public class ChartDashboardItem : DataDashboardItem
{
    public List<Dimension> Arguments { get; } = new List<Dimension>();
    public List<Dimension> SeriesDimensions { get; } = new List<Dimension>();
    public List<ChartPane> Panes { get; } = new List<ChartPane> { new ChartPane() };
    internal override string XmlName => "Chart";
    public override IList<Dimension> GetDimensions() => base.GetDimensions().Concat(Arguments).Concat(SeriesDimensions).ToList();
    public override IList<Measure> GetMeasures() => base.GetMeasures().Concat(Panes.SelectMany(p => p.Series).OfType<SimpleSeries>().Select(s => s.Value).Where(m => m != null)).ToList();
}
