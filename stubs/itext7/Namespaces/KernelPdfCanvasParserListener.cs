// Keeps namespace iText.Kernel.Pdf.Canvas.Parser.Listener (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    internal static class NamespaceAnchor
    {
    }
}
