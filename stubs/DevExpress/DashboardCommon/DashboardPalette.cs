// Stand-in for DevExpress.DashboardCommon.DashboardPalette (DevExpress Dashboard, not available here): only the members this program calls.
using System.Drawing;

namespace DevExpress.DashboardCommon;

public class DashboardPalette
{
    public DashboardPalette() { }
    public DashboardPalette(IEnumerable<Color> colors) { Colors.AddRange(colors); }
    public List<Color> Colors { get; } = new List<Color>();
}
