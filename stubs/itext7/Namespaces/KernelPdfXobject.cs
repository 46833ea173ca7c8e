// Keeps namespace iText.Kernel.Pdf.Xobject (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Kernel.Pdf.Xobject
{
    internal static class NamespaceAnchor
    {
    }
}
