// Stand-in for iText.Kernel.Pdf.PdfDocument (itext7, not served here): only the members this program calls.
using iText.Kernel.Geom;
using Sharp = PdfSharpCore.Pdf;

namespace iText.Kernel.Pdf
{
    /// <summary>
    /// A PDF being written; the pages are built with PdfSharpCore and saved to the
    /// <see cref="PdfWriter"/> on <see cref="Close"/>, which, as in iText, may be called more than once.
    /// </summary>
    public class PdfDocument : IDisposable
    {
        private readonly PdfWriter writer;
        private readonly Sharp.PdfDocument document = new Sharp.PdfDocument();
        private bool closed;

        public PdfDocument(PdfWriter writer)
        {
            this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
            DefaultPageSize = PageSize.A4;
        }

        internal PageSize DefaultPageSize { get; private set; }

        internal bool IsClosed => closed;

        public void SetDefaultPageSize(PageSize pageSize)
        {
            DefaultPageSize = pageSize ?? throw new ArgumentNullException(nameof(pageSize));
        }

        /// <summary>Appends an empty page of the given size (the default size when null).</summary>
        internal Sharp.PdfPage AddPage(PageSize pageSize)
        {
            if (closed)
            {
                throw new InvalidOperationException("The PDF document is closed.");
            }
            PageSize size = pageSize ?? DefaultPageSize;
            Sharp.PdfPage page = document.AddPage();
            page.Width = size.Width;
            page.Height = size.Height;
            return page;
        }

        /// <summary>Writes the document (one blank page if none was added) and closes the writer's stream.</summary>
        public void Close()
        {
            if (closed)
            {
                return;
            }
            if (document.PageCount == 0)
            {
                AddPage(null);
            }
            closed = true;
            try
            {
                document.Save(writer.GetOutputStream(), false);
            }
            finally
            {
                writer.Dispose();
                document.Dispose();
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
