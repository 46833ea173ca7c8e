// Keeps namespace iText.Layout.Borders (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Layout.Borders
{
    internal static class NamespaceAnchor
    {
    }
}
