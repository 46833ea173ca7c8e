// Stand-in for DevExpress.DashboardCommon.GridColumnBase (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public abstract class GridColumnBase
{
    public string Name { get; set; }
    public GridColumnFixedWidthType WidthType { get; set; }
    public double Weight { get; set; } = 75;
    internal abstract DataItem DataItem { get; }
}
