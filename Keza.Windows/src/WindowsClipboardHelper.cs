using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace Keza.Windows
{
    /// <summary>
    /// The clipboard as the view uses it, through WPF's Clipboard (which itself retries while
    /// another process holds the clipboard open).
    /// </summary>
    internal static class WindowsClipboardHelper
    {
        private const string PngFormat = "PNG";

        public static bool AreFilesAvailable() => Clipboard.ContainsFileDropList();

        public static StringCollection GetClipboardFiles() => Clipboard.GetFileDropList();

        public static bool IsHtmlAvailable() => Clipboard.ContainsData(DataFormats.Html);

        /// <summary>
        /// The clipboard holds HTML in the CF_HTML format: a header, then a whole document. Only the
        /// fragment is returned, found by the header's StartFragment and EndFragment, which are byte
        /// offsets into the UTF-8 text. Without them the data is returned whole.
        /// </summary>
        public static string GetClipboardHtml()
        {
            string cfHtml = Clipboard.GetData(DataFormats.Html) as string ?? "";
            byte[] bytes = Encoding.UTF8.GetBytes(cfHtml);
            Match start = Regex.Match(cfHtml, @"^StartFragment:\s*(\d+)", RegexOptions.Multiline);
            Match end = Regex.Match(cfHtml, @"^EndFragment:\s*(\d+)", RegexOptions.Multiline);
            if (!start.Success || !end.Success
                || !int.TryParse(start.Groups[1].Value, out int from) || !int.TryParse(end.Groups[1].Value, out int to)
                || from > to || to > bytes.Length)
            {
                return cfHtml;
            }
            return Encoding.UTF8.GetString(bytes, from, to - from);
        }

        public static bool IsImageAvailable() => Clipboard.ContainsImage() || Clipboard.ContainsData(PngFormat);

        /// <summary>
        /// PNG is taken first, as it keeps transparency, which the system's bitmap formats lose.
        /// </summary>
        public static SKBitmap GetClipboardImage()
        {
            if (Clipboard.GetData(PngFormat) is Stream png)
            {
                return SKBitmap.Decode(png);
            }
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(Clipboard.GetImage()));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                stream.Position = 0;
                return SKBitmap.Decode(stream);
            }
        }

        public static bool IsTextAvailable() => Clipboard.ContainsText(TextDataFormat.UnicodeText);

        public static string GetClipboardText() => Clipboard.GetText(TextDataFormat.UnicodeText);

        public static void SetClipboardText(string text) => Clipboard.SetText(text, TextDataFormat.UnicodeText);

        /// <summary>
        /// The text, the image as a bitmap and the image as PNG, in one clipboard item. The image is
        /// encoded at once, since the caller disposes the bitmap right after.
        /// </summary>
        public static void SetClipboardTextAndImage(string text, SKBitmap bitmap)
        {
            byte[] png;
            using (SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
            {
                png = data.ToArray();
            }
            var dataObject = new DataObject();
            dataObject.SetText(text, TextDataFormat.UnicodeText);
            dataObject.SetImage(BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            dataObject.SetData(PngFormat, new MemoryStream(png));
            Clipboard.SetDataObject(dataObject, true);
        }
    }
}
