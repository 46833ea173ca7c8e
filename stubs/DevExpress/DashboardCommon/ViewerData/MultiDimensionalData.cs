// Stand-in for DevExpress.DashboardCommon.ViewerData.MultiDimensionalData (DevExpress Dashboard, not available here): only the members this program calls.
using DevExpress.DashboardCommon;

namespace DevExpress.DashboardCommon.ViewerData;

/// <summary>
/// Slices read their owner's values; a null or parent-less point reads the totals, an unknown axis
/// name creates an empty axis, and a missing value gives an empty MeasureValue.
/// </summary>
public class MultiDimensionalData
{
    readonly Dictionary<string, DataAxis> axes = new Dictionary<string, DataAxis>();
    public MeasureDescriptorCollection Measures { get; } = new MeasureDescriptorCollection();
    public string[] GetAxisNames() => axes.Keys.ToArray();
    public DataAxis GetAxis(string axisName) => axes.TryGetValue(axisName, out var a) ? a : axes[axisName] = new DataAxis { Name = axisName };
    public MeasureDescriptorCollection GetMeasures() => Measures;
    public List<DimensionDescriptor> GetDimensions(string axisName) => GetAxis(axisName).Dimensions.ToList();
    // Values kept per axis point (null = the grand total); a slice reads the values of its point.
    readonly Dictionary<AxisPoint, Dictionary<MeasureDescriptor, MeasureValue>> values = new Dictionary<AxisPoint, Dictionary<MeasureDescriptor, MeasureValue>>();
    readonly Dictionary<MeasureDescriptor, MeasureValue> totals = new Dictionary<MeasureDescriptor, MeasureValue>();
    MultiDimensionalData owner;
    AxisPoint slicePoint;
    public MultiDimensionalData GetSlice(AxisPoint point) => new MultiDimensionalData { owner = owner ?? this, slicePoint = point };
    public MeasureValue GetValue(MeasureDescriptor measure)
    {
        var data = owner ?? this;
        var map = slicePoint == null || slicePoint.Parent == null ? data.totals : data.values.TryGetValue(slicePoint, out var v) ? v : null;
        return map != null && measure != null && map.TryGetValue(measure, out var value) ? value : new MeasureValue();
    }
    public void SetValue(AxisPoint point, MeasureDescriptor measure, MeasureValue value)
    {
        if (point == null || point.Parent == null) { totals[measure] = value; return; }
        if (!values.TryGetValue(point, out var map)) values[point] = map = new Dictionary<MeasureDescriptor, MeasureValue>();
        map[measure] = value;
    }
}
