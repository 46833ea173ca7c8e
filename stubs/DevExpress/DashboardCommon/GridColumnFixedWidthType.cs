// Stand-in for DevExpress.DashboardCommon.GridColumnFixedWidthType (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public enum GridColumnFixedWidthType
{
    Weight, FitToContent, FixedWidth
}
