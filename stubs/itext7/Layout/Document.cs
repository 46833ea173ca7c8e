// Stand-in for iText.Layout.Document (itext7, not served here): only the members this program calls.
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using PdfSharpCore.Drawing;
using Sharp = PdfSharpCore.Pdf;

namespace iText.Layout
{
    /// <summary>
    /// Lays elements out from the top of a page's content area (the page less its margins, 36 points
    /// each by default, as in iText) and starts a new page when one does not fit. Closing it closes
    /// the <see cref="PdfDocument"/>.
    /// </summary>
    public class Document : IDisposable
    {
        private readonly PdfDocument pdfDocument;
        private readonly PageSize pageSize;
        private float topMargin = 36, rightMargin = 36, bottomMargin = 36, leftMargin = 36;
        private Sharp.PdfPage page;
        private XGraphics graphics;
        private double cursor; // distance from the top of the page to the next free line
        private bool pageHasFlowContent;

        public Document(PdfDocument pdfDoc, PageSize pageSize)
        {
            pdfDocument = pdfDoc ?? throw new ArgumentNullException(nameof(pdfDoc));
            this.pageSize = pageSize ?? pdfDoc.DefaultPageSize;
            pdfDoc.SetDefaultPageSize(this.pageSize);
        }

        public void SetMargins(float topMargin, float rightMargin, float bottomMargin, float leftMargin)
        {
            this.topMargin = topMargin;
            this.rightMargin = rightMargin;
            this.bottomMargin = bottomMargin;
            this.leftMargin = leftMargin;
            if (page != null && !pageHasFlowContent)
            {
                cursor = topMargin;
            }
        }

        public Document Add(Image image)
        {
            if (image == null)
            {
                throw new ArgumentNullException(nameof(image));
            }
            EnsurePage();

            double width = image.Width;
            double height = image.Height;
            XImage picture = XImage.FromStream(() => new MemoryStream(image.ImageData.Data));

            if (image.FixedLeft.HasValue)
            {
                // PDF coordinates: (left, bottom) measured from the page's lower-left corner.
                double top = pageSize.Height - image.FixedBottom.Value - height;
                graphics.DrawImage(picture, image.FixedLeft.Value, top, width, height);
                return this;
            }

            if (image.AutoScale)
            {
                double scale = Math.Min(ContentWidth / width, (pageSize.Height - bottomMargin - cursor) / height);
                if (scale > 0)
                {
                    width *= scale;
                    height *= scale;
                }
            }
            else if (pageHasFlowContent && cursor + height > pageSize.Height - bottomMargin)
            {
                NewPage();
            }

            graphics.DrawImage(picture, leftMargin, cursor, width, height);
            cursor += height;
            pageHasFlowContent = true;
            return this;
        }

        private double ContentWidth => pageSize.Width - leftMargin - rightMargin;

        /// <summary>
        /// Writes text as a paragraph, wrapped to the content width less <paramref name="indent"/>;
        /// '\n' starts a new line. Used by the HTML converter.
        /// </summary>
        internal void AddText(string text, XFont font, double indent, double spaceBefore, double spaceAfter)
        {
            EnsurePage();
            double lineHeight = font.GetHeight();
            double width = Math.Max(ContentWidth - indent, lineHeight);
            if (pageHasFlowContent)
            {
                cursor += spaceBefore;
            }
            foreach (string line in TextWrapper.Wrap(text, width, s => graphics.MeasureString(s, font).Width))
            {
                if (cursor + lineHeight > pageSize.Height - bottomMargin && pageHasFlowContent)
                {
                    NewPage();
                }
                if (line.Length > 0)
                {
                    graphics.DrawString(line, font, XBrushes.Black, leftMargin + indent, cursor, XStringFormats.TopLeft);
                }
                cursor += lineHeight;
                pageHasFlowContent = true;
            }
            cursor += spaceAfter;
        }

        private void EnsurePage()
        {
            if (page == null)
            {
                NewPage();
            }
        }

        private void NewPage()
        {
            graphics?.Dispose();
            page = pdfDocument.AddPage(pageSize);
            graphics = XGraphics.FromPdfPage(page);
            cursor = topMargin;
            pageHasFlowContent = false;
        }

        public void Close()
        {
            graphics?.Dispose();
            graphics = null;
            pdfDocument.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
