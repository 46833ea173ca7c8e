// Keeps namespace iText.Kernel.Font (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Kernel.Font
{
    internal static class NamespaceAnchor
    {
    }
}
