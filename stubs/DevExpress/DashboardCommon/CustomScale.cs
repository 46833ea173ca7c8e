// Stand-in for DevExpress.DashboardCommon.CustomScale (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class CustomScale
{
    public bool IsPercent { get; set; }
    public double[] RangeStops { get; set; }
}
