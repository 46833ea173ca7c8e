// Stand-in for DevExpress.DashboardCommon.ValueMap (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class ValueMap : ChoroplethMap
{
    public ValueMap() { }
    public ValueMap(Measure value) { Value = value; }
    public Measure Value { get; set; }
    public DashboardPalette Palette { get; set; }
    public CustomScale Scale { get; set; }
}
