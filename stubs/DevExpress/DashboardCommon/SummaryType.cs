// Stand-in for DevExpress.DashboardCommon.SummaryType (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public enum SummaryType
{
    Count, Sum, Min, Max, Average, CountDistinct
}
