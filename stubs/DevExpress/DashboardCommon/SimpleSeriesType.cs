// Stand-in for DevExpress.DashboardCommon.SimpleSeriesType (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public enum SimpleSeriesType
{
    Bar, StackedBar, Line, Area, Point
}
