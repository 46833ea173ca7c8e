// Stand-in for iText.IO.Image.ImageData (itext7, not served here): only the members this program calls.
namespace iText.IO.Image
{
    /// <summary>The bytes of a raster image (PNG, JPEG, GIF, BMP...) and its size in pixels.</summary>
    public class ImageData
    {
        internal ImageData(byte[] data, int width, int height)
        {
            Data = data;
            Width = width;
            Height = height;
        }

        internal byte[] Data { get; }

        internal int Width { get; }

        internal int Height { get; }

        public float GetWidth() => Width;

        public float GetHeight() => Height;
    }
}
