// Stand-in for DevExpress.Drawing.Settings (DevExpress Drawing, not available here): only the members this program calls.

namespace DevExpress.Drawing;

public static class Settings
{
    public static DrawingEngine DrawingEngine { get; set; }
}
