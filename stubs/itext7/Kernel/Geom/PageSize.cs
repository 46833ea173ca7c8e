// Stand-in for iText.Kernel.Geom.PageSize (itext7, not served here): only the members this program calls.
namespace iText.Kernel.Geom
{
    /// <summary>A page's width and height in PDF points (1/72 inch).</summary>
    public class PageSize
    {
        /// <summary>ISO A4, 595 x 842 points.</summary>
        public static readonly PageSize A4 = new PageSize(595f, 842f);

        public PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        internal float Width { get; }

        internal float Height { get; }
    }
}
