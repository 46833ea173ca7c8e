// Stand-in for DevExpress.DashboardCommon.GridDashboardItem (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class GridDashboardItem : DataDashboardItem
{
    public GridColumnCollection Columns { get; } = new GridColumnCollection();
    internal override string XmlName => "Grid";
    public override IList<Dimension> GetDimensions() => base.GetDimensions().Concat(Columns.OfType<GridDimensionColumn>().Select(c => c.Dimension)).Where(d => d != null).ToList();
    public override IList<Measure> GetMeasures() => base.GetMeasures().Concat(Columns.OfType<GridMeasureColumn>().Select(c => c.Measure)).Where(m => m != null).ToList();
}
