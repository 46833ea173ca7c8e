// Keeps namespace iText.Kernel.XMP.Impl.XPath (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Kernel.XMP.Impl.XPath
{
    internal static class NamespaceAnchor
    {
    }
}
