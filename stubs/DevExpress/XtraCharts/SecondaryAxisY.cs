// Stand-in for DevExpress.XtraCharts.SecondaryAxisY (DevExpress Charts, not available here): only the members this program calls.

namespace DevExpress.XtraCharts;

public class SecondaryAxisY : AxisY
{
}
