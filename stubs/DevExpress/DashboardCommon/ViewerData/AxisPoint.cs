// Stand-in for DevExpress.DashboardCommon.ViewerData.AxisPoint (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon.ViewerData;

/// <summary>
/// Both lookups walk up the Parent chain; an absent dimension gives null.
/// </summary>
public class AxisPoint
{
    public object Value { get; set; }
    public string DisplayText { get; set; }
    public DimensionDescriptor Dimension { get; set; }
    public AxisPoint Parent { get; set; }
    public List<AxisPoint> ChildItems { get; } = new List<AxisPoint>();
    public DimensionValue GetDimensionValue(DimensionDescriptor dimension)
    {
        for (var p = this; p != null; p = p.Parent)
            if (p.Dimension == dimension) return new DimensionValue { Value = p.Value, DisplayText = p.DisplayText };
        return null;
    }
    public List<DimensionDescriptor> GetDimensions()
    {
        var list = new List<DimensionDescriptor>();
        for (var p = this; p != null; p = p.Parent) if (p.Dimension != null) list.Insert(0, p.Dimension);
        return list;
    }
}
