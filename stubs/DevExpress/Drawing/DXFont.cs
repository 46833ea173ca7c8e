// Stand-in for DevExpress.Drawing.DXFont (DevExpress Drawing, not available here): only the members this program calls.

namespace DevExpress.Drawing;

public class DXFont
{
    public DXFont(string name, float size) { Name = name; Size = size; }
    public string Name { get; }
    public float Size { get; }
}
