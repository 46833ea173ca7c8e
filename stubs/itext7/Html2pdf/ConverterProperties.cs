// Stand-in for iText.Html2pdf.ConverterProperties (itext7.pdfhtml, not served here): only the members this program calls.
namespace iText.Html2pdf
{
    /// <summary>Options for <see cref="HtmlConverter"/>; the program sets none.</summary>
    public class ConverterProperties
    {
    }
}
