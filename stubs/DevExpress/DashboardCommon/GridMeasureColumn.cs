// Stand-in for DevExpress.DashboardCommon.GridMeasureColumn (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class GridMeasureColumn : GridColumnBase
{
    public GridMeasureColumn() { }
    public GridMeasureColumn(Measure measure) { Measure = measure; }
    public Measure Measure { get; set; }
    internal override DataItem DataItem => Measure;
}
