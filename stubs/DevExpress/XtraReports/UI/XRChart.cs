// Stand-in for DevExpress.XtraReports.UI.XRChart (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.UI;

public class XRChart : XRControl
{
    public DevExpress.XtraCharts.Diagram Diagram { get; set; } = new DevExpress.XtraCharts.XYDiagram();
}
