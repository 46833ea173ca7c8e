// Keeps namespace iText.Layout.Properties (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Layout.Properties
{
    internal static class NamespaceAnchor
    {
    }
}
