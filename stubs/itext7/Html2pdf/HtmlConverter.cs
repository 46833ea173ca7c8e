// Stand-in for iText.Html2pdf.HtmlConverter (itext7.pdfhtml, not served here): only the members this program calls.
using iText.Kernel.Pdf;
using iText.Layout;
using PdfSharpCore.Drawing;
using PdfFontEncoding = PdfSharpCore.Pdf.PdfFontEncoding;

namespace iText.Html2pdf
{
    /// <summary>
    /// Writes the text of an HTML page into a PDF: paragraphs, headings, lists, table rows and
    /// preformatted text, wrapped to the page and flowing over as many pages as needed. Styles and
    /// images of the HTML are not rendered. As in iText, the PDF document is closed at the end.
    /// </summary>
    public static class HtmlConverter
    {
        private const string SansFamily = "DejaVu Sans";
        private const string MonoFamily = "DejaVu Sans Mono";

        public static void ConvertToPdf(string html, PdfDocument pdfDocument, ConverterProperties converterProperties)
        {
            if (pdfDocument == null)
            {
                throw new ArgumentNullException(nameof(pdfDocument));
            }
            List<HtmlBlock> blocks = HtmlBlockReader.Read(html);

            var document = new Document(pdfDocument, pdfDocument.DefaultPageSize);
            var options = new XPdfFontOptions(PdfFontEncoding.Unicode);
            var fonts = new Dictionary<(bool, bool, double), XFont>();
            foreach (HtmlBlock block in blocks)
            {
                var key = (block.Monospace, block.Bold, block.FontSize);
                if (!fonts.TryGetValue(key, out XFont font))
                {
                    font = new XFont(block.Monospace ? MonoFamily : SansFamily, block.FontSize,
                        block.Bold ? XFontStyle.Bold : XFontStyle.Regular, options);
                    fonts[key] = font;
                }
                document.AddText(block.Text, font, block.Indent, block.SpaceBefore, block.SpaceAfter);
            }
            document.Close();
        }
    }
}
