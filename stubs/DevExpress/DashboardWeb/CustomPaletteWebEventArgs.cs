// Stand-in for DevExpress.DashboardWeb.CustomPaletteWebEventArgs (DevExpress Dashboard, not available here): only the members this program calls.
using DevExpress.DashboardCommon;

namespace DevExpress.DashboardWeb;

public class CustomPaletteWebEventArgs : EventArgs
{
    public string DashboardId { get; set; }
    public DashboardPalette Palette { get; set; }
}
