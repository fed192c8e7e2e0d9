using System.IO;
using SkiaSharp;

namespace Keza.Windows
{
    internal static class BitmapExtensions
    {
        /// <summary>
        /// Goes through PNG, which keeps the alpha channel and any pixel format the bitmap has.
        /// </summary>
        public static SKBitmap ToSKBitmap(this System.Drawing.Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                return SKBitmap.Decode(stream);
            }
        }
    }
}
