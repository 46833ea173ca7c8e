// Keeps namespace iText.Kernel.Pdf.Canvas.Parser (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Kernel.Pdf.Canvas.Parser
{
    internal static class NamespaceAnchor
    {
    }
}
