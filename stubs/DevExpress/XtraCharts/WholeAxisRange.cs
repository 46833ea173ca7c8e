// Stand-in for DevExpress.XtraCharts.WholeAxisRange (DevExpress Charts, not available here): only the members this program calls.

namespace DevExpress.XtraCharts;

public class WholeAxisRange
{
    public bool Auto { get; set; } = true;
    public bool AlwaysShowZeroLevel { get; set; } = true;
}
