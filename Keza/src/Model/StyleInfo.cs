/*
 * Plain holder for one span's colors, font family and font size text.
 */
using SkiaSharp;

namespace Keza.Model
{
    public class StyleInfo
    {
        public SKColor color;
        public SKColor backgroundColor;
        public string fontFamily;
        public string fontSize;
    }
}
