// Stand-in for DevExpress.DashboardCommon.DataProcessingMode (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public enum DataProcessingMode
{
    Server, Client
}
