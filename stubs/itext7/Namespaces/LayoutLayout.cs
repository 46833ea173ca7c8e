// Keeps namespace iText.Layout.Layout (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Layout.Layout
{
    internal static class NamespaceAnchor
    {
    }
}
