// Keeps namespace iText.Kernel.Pdf.Canvas (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Kernel.Pdf.Canvas
{
    internal static class NamespaceAnchor
    {
    }
}
