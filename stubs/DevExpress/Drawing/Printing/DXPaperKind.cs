// Stand-in for DevExpress.Drawing.Printing.DXPaperKind (DevExpress Drawing, not available here): only the members this program calls.

namespace DevExpress.Drawing.Printing;

public enum DXPaperKind
{
    Custom, Letter, Legal, A3, A4, A5
}
