// Part of the stand-in for itext7.pdfhtml (not served here): one paragraph of text taken from HTML.
namespace iText.Html2pdf
{
    /// <summary>A paragraph, heading, list item, table row or preformatted block, with how to print it.</summary>
    internal sealed class HtmlBlock
    {
        internal string Text { get; set; }
        internal double FontSize { get; set; }
        internal bool Bold { get; set; }
        internal bool Monospace { get; set; }
        internal double Indent { get; set; }
        internal double SpaceBefore { get; set; }
        internal double SpaceAfter { get; set; }
    }
}
