// Stand-in for DevExpress.DashboardCommon.ViewerData.MultiDimensionalData (DevExpress Dashboard, not available here): only the members this program calls.
using DevExpress.DashboardCommon;

namespace DevExpress.DashboardCommon.ViewerData;

public class MultiDimensionalData
{
    readonly Dictionary<string, DataAxis> axes = new Dictionary<string, DataAxis>();
    public MeasureDescriptorCollection Measures { get; } = new MeasureDescriptorCollection();
    public string[] GetAxisNames() => axes.Keys.ToArray();
    public DataAxis GetAxis(string axisName) => axes.TryGetValue(axisName, out var a) ? a : axes[axisName] = new DataAxis { Name = axisName };
    public MeasureDescriptorCollection GetMeasures() => Measures;
    public List<DimensionDescriptor> GetDimensions(string axisName) => GetAxis(axisName).Dimensions.ToList();
    public MultiDimensionalData GetSlice(AxisPoint point) => this;
    public MeasureValue GetValue(MeasureDescriptor measure) => new MeasureValue();
}
