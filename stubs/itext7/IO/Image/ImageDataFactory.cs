// Stand-in for iText.IO.Image.ImageDataFactory (itext7, not served here): only the members this program calls.
namespace iText.IO.Image
{
    /// <summary>Reads an image file; its format and size are read by SixLabors.ImageSharp.</summary>
    public static class ImageDataFactory
    {
        public static ImageData Create(string filename)
        {
            byte[] data = File.ReadAllBytes(filename);
            var info = SixLabors.ImageSharp.Image.Identify(data);
            if (info == null)
            {
                throw new IOException("Image format cannot be recognized: " + filename);
            }
            return new ImageData(data, info.Width, info.Height);
        }
    }
}
