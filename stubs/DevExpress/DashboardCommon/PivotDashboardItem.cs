// Stand-in for DevExpress.DashboardCommon.PivotDashboardItem (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class PivotDashboardItem : DataDashboardItem
{
    public List<Dimension> Columns { get; } = new List<Dimension>();
    public List<Dimension> Rows { get; } = new List<Dimension>();
    public List<Measure> Values { get; } = new List<Measure>();
    internal override string XmlName => "Pivot";
    public override IList<Dimension> GetDimensions() => base.GetDimensions().Concat(Columns).Concat(Rows).ToList();
    public override IList<Measure> GetMeasures() => base.GetMeasures().Concat(Values).ToList();
}
