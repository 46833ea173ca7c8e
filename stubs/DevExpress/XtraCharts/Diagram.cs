// Stand-in for DevExpress.XtraCharts.Diagram (DevExpress Charts, not available here): only the members this program calls.

namespace DevExpress.XtraCharts;

public abstract class Diagram
{
}
