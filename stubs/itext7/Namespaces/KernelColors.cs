// Keeps namespace iText.Kernel.Colors (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Kernel.Colors
{
    internal static class NamespaceAnchor
    {
    }
}
