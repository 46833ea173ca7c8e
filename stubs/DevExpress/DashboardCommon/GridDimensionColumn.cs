// Stand-in for DevExpress.DashboardCommon.GridDimensionColumn (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class GridDimensionColumn : GridColumnBase
{
    public GridDimensionColumn() { }
    public GridDimensionColumn(Dimension dimension) { Dimension = dimension; }
    public Dimension Dimension { get; set; }
    internal override DataItem DataItem => Dimension;
}
