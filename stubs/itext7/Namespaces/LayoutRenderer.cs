// Keeps namespace iText.Layout.Renderer (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Layout.Renderer
{
    internal static class NamespaceAnchor
    {
    }
}
