// Stand-in for DevExpress.Drawing.DrawingEngine (DevExpress Drawing, not available here): only the members this program calls.

namespace DevExpress.Drawing;

public enum DrawingEngine
{
    Default, Gdi, Skia
}
