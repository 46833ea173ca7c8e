// Stand-in for iText.Layout.Element.Image (itext7, not served here): only the members this program calls.
using iText.IO.Image;

namespace iText.Layout.Element
{
    /// <summary>
    /// An image to place in a <see cref="Document"/>. Its natural size is its pixel size taken as points,
    /// as in iText; <see cref="ScaleAbsolute"/> sets another, <see cref="SetAutoScale"/> fits it into the
    /// space left on the page, <see cref="SetFixedPosition"/> puts its lower-left corner at (left, bottom).
    /// </summary>
    public class Image
    {
        public Image(ImageData img)
        {
            ImageData = img ?? throw new ArgumentNullException(nameof(img));
            Width = img.GetWidth();
            Height = img.GetHeight();
        }

        internal ImageData ImageData { get; }

        internal float Width { get; private set; }

        internal float Height { get; private set; }

        internal bool AutoScale { get; private set; }

        internal float? FixedLeft { get; private set; }

        internal float? FixedBottom { get; private set; }

        public Image ScaleAbsolute(float fitWidth, float fitHeight)
        {
            Width = fitWidth;
            Height = fitHeight;
            return this;
        }

        public Image SetAutoScale(bool autoScale)
        {
            AutoScale = autoScale;
            return this;
        }

        public Image SetFixedPosition(float left, float bottom)
        {
            FixedLeft = left;
            FixedBottom = bottom;
            return this;
        }
    }
}
