// Stand-in for DevExpress.DashboardCommon.StaticListLookUpSettings (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class StaticListLookUpSettings
{
    public object[] Values { get; set; }
}
