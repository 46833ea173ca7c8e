// Stand-in for DevExpress.DashboardCommon.CustomPalette (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class CustomPalette : DashboardPalette
{
}
