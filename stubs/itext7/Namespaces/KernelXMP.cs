// Keeps namespace iText.Kernel.XMP (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Kernel.XMP
{
    internal static class NamespaceAnchor
    {
    }
}
