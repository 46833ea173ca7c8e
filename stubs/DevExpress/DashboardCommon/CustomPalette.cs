// Stand-in for DevExpress.DashboardCommon.CustomPalette (DevExpress Dashboard, not available here): only the members this program calls.
using System.Drawing;

namespace DevExpress.DashboardCommon;

public class CustomPalette
{
    public List<Color> Colors { get; } = new List<Color>();
}
