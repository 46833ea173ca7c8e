// Stand-in for DevExpress.DashboardCommon.ViewerData.MeasureDescriptorCollection (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon.ViewerData;

public class MeasureDescriptorCollection : List<MeasureDescriptor>
{
}
