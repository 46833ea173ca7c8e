// Stand-in for DevExpress.DashboardCommon.ViewerData.DataAxis (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon.ViewerData;

public class DataAxis
{
    public string Name { get; set; }
    public DimensionDescriptorCollection Dimensions { get; } = new DimensionDescriptorCollection();
    public AxisPoint RootPoint { get; } = new AxisPoint();
    public List<AxisPoint> GetPoints()
    {
        var result = new List<AxisPoint>();
        void Walk(AxisPoint p) { foreach (var c in p.ChildItems) { if (c.ChildItems.Count == 0) result.Add(c); else Walk(c); } }
        Walk(RootPoint);
        return result;
    }
}
