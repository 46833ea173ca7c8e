// Stand-in for DevExpress.DashboardCommon.DimensionTopNOptions (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DimensionTopNOptions
{
    public bool Enabled { get; set; }
    public int Count { get; set; } = 5;
    public Measure Measure { get; set; }
}
