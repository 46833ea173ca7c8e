// Stand-in for DevExpress.DashboardCommon.ViewerData.DimensionDescriptorCollection (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon.ViewerData;

public class DimensionDescriptorCollection : List<DimensionDescriptor>
{
}
