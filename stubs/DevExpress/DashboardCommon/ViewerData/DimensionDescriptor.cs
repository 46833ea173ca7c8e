// Stand-in for DevExpress.DashboardCommon.ViewerData.DimensionDescriptor (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon.ViewerData;

public class DimensionDescriptor
{
    public string Name { get; set; }
    public string ID { get; set; }
    public string DataMember { get; set; }
}
