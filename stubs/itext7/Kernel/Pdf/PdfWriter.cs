// Stand-in for iText.Kernel.Pdf.PdfWriter (itext7, not served here): only the members this program calls.
namespace iText.Kernel.Pdf
{
    /// <summary>
    /// Where a <see cref="PdfDocument"/> is written when it is closed: a stream given by the caller
    /// or a file. As in iText, the stream is closed with the document.
    /// </summary>
    public class PdfWriter : IDisposable
    {
        private Stream output;
        private readonly string filename;

        public PdfWriter(Stream os)
        {
            output = os ?? throw new ArgumentNullException(nameof(os));
        }

        public PdfWriter(string filename)
        {
            this.filename = filename ?? throw new ArgumentNullException(nameof(filename));
        }

        /// <summary>The stream to write to; a file writer creates its file on first use.</summary>
        internal Stream GetOutputStream()
        {
            if (output == null)
            {
                output = new FileStream(filename, FileMode.Create, FileAccess.Write);
            }
            return output;
        }

        public void Dispose()
        {
            output?.Dispose();
        }
    }
}
