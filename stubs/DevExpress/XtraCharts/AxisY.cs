// Stand-in for DevExpress.XtraCharts.AxisY (DevExpress Charts, not available here): only the members this program calls.

namespace DevExpress.XtraCharts;

public class AxisY
{
    public WholeAxisRange WholeRange { get; } = new WholeAxisRange();
}
