// Keeps namespace iText.Kernel.Pdf.Canvas.Parser.Filter (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Kernel.Pdf.Canvas.Parser.Filter
{
    internal static class NamespaceAnchor
    {
    }
}
