// Stand-in for DevExpress.XtraCharts.XYDiagram (DevExpress Charts, not available here): only the members this program calls.

namespace DevExpress.XtraCharts;

public class XYDiagram : Diagram
{
    public AxisY AxisY { get; } = new AxisY();
    public List<SecondaryAxisY> SecondaryAxesY { get; } = new List<SecondaryAxisY>();
}
