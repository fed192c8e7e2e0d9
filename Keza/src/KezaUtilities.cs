/*
 * Static helpers used across the editor: converting markdown through a Document, saving and
 * re-encoding images with SkiaSharp, recognising image data URIs, URLs and files, and downloading
 * or copying files asynchronously. The image checks share one table of MIME-type and extension
 * pairs. The downloads all read through one shared HttpClient in DownloadToStreamAsync. IsUrl
 * gates IsImageUrl and IsImageUrlBasedOnResponseHeader, so both reject any text the URL regex does
 * not match in full. SaveBitmap, the downloads and CopyFileAsync catch exceptions from their file
 * and network steps and log them, and the completion callbacks run only when the step succeeds.
 */
using SkiaSharp;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Text.RegularExpressions;
using Keza.Model;
using Keza.View;
using Newtonsoft.Json.Linq;

namespace Keza
{
    public static class KezaUtilities
    {
        private static readonly ILogger logger = LogManager.GetLogger("Keza.KezaUtilities");

        /// <summary>
        /// Primarily for editing Markdown.tspec to confirm outputs
        /// </summary>
        /// <param name="markdown"></param>
        /// <returns></returns>
        public static string ConvertMarkdownToText(string markdown)
        {
            // Loads the markdown into a document, strips formatting from its first to its last
            // position with an offscreen organizer, and returns whatever plain text is left.
            Document doc = new Document(DocumentType.Markdown);
            doc.Load(markdown);
            IKezaOrganizer organizer = new View.OffscreenKezaOrganizer(doc);
            organizer.RemoveFormatting(organizer.Document.StartOfDocumentPosition, organizer.Document.EndOfDocumentPosition);
            return organizer.Document.GetText();
        }

        /// <summary>
        /// Primarily for editing Markdown.tspec to confirm outputs
        /// </summary>
        /// <param name="markdown"></param>
        /// <returns></returns>
        public static string ConvertMarkdownToHTML(string markdown)
        {
            Document doc = new Document(DocumentType.Markdown);
            doc.Load(markdown);
            // Passing 0 and LineCount - 1 asks for every line, so the whole document comes back as
            // HTML.
            return doc.GetAsHtml(0, doc.LineCount - 1);
        }

        /// <summary>
        /// Encodes the bitmap in the given format and quality and writes the bytes to path,
        /// creating any missing folders first. It returns false only after logging an exception
        /// from the directory or file step.
        /// </summary>
        public static bool SaveBitmap(SKBitmap bitmap, string path, SKEncodedImageFormat format, int quality)
        {
            using SKImage image = SKImage.FromBitmap(bitmap);
            using SKData data = image.Encode(format, quality);
            try
            {
                // A bare file name resolves to the current directory.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));

                using (FileStream stream = File.Create(path))
                {
                    byte[] bytes = data.ToArray();
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create($"Error saving image {e}"));
                return false;
            }
            return true;
        }

        public static void ExecuteAfterDelay(int delayMillis, Action action)
        {
            // A delay of zero or less becomes 1 ms, so the action still runs on a timer thread
            // rather than on the caller's thread.
            Timer delayTimer = new Timer(delayMillis <= 0 ? 1 : delayMillis);
            delayTimer.AutoReset = false;
            delayTimer.Elapsed += (sender, e) =>
            {
                action();
                // The timer fires only once, so a slow action is not run again.
                delayTimer.Stop();
                delayTimer.Dispose();
            };
            delayTimer.Start();
        }

        /// <summary>
        /// Each tab becomes the fixed run of spaces in KezaViewConstants.SpacesForTabs, whatever
        /// column it sits at.
        /// </summary>
        public static string ProcessTabsIntoSpaces(this string text) => text.Replace("\t", KezaViewConstants.SpacesForTabs);

        /// <summary>
        /// Trims only the space character, so tabs and other whitespace at the ends are kept.
        /// </summary>
        public static string TrimSpaces(this string text) => text.Trim(spaceChars);
        private static char[] spaceChars = new char[] { ' ' };

        public static readonly string UrlCoreRxString = @"(https?|ftp):\/\/(([a-z0-9$_\.\+!\*\'\(\),;\?&=-]|%[0-9a-f]{2})+(:([a-z0-9$_\.\+!\*\'\(\),;\?&=-]|%[0-9a-f]{2})+)?@)?((([a-z0-9]\.|[a-z0-9][a-z0-9-]*[a-z0-9]\.)*[a-z][a-z0-9-]*[a-z0-9]|((\d|[1-9]\d|1\d{2}|2[0-4][0-9]|25[0-5])\.){3}(\d|[1-9]\d|1\d{2}|2[0-4][0-9]|25[0-5]))(:\d+)?)(((\/+([a-z0-9$_\.\+\/!\*\'\(\),;:@&=-]|%[0-9a-f]{2})*)*(\?([a-z0-9$_\.\+\/!\*\'\(\),;:@&=-]|%[0-9a-f]{2})*)?)?)?(#([a-z0-9$_\.\+\/!\*\'\(\),;:@&=-]|%[0-9a-f]{2})*)?";
        /// <summary>
        /// The leading group requires one whitespace character before the URL, which is why IsUrl
        /// puts a space in front of its input.
        /// </summary>
        public static readonly string UrlRxString = @"([\s^\n])" + UrlCoreRxString;
        public static readonly Regex UrlRx = new Regex(UrlRxString, RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly string EmailRxString = @"[\w!#$%&'*+\/=?^_`{|}~-]+(?:\.[\w!#$%&'*+\/=?^_`{|}~-]+)*@(?:[\w](?:[\w-]*[\w])?\.)+[\w](?:[\w-]*[\w])?";
        public static readonly Regex EmailRx = new Regex(EmailRxString, RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// One client is shared by every download in this class.
        /// </summary>
        public static HttpClient httpClient = new HttpClient();

        private static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg" };
        /// <summary>
        /// Entries come in pairs: an even index holds a MIME type and the next index holds its
        /// extension, so lookups step by 2.
        /// </summary>
        private static readonly string[] imageMimeTypesAndExtensions = { "image/png", ".png", "image/jpeg", ".jpg", "image/gif", ".gif", "image/webp", ".webp", "image/svg+xml", ".svg" };

        /// <summary>
        /// Returns true for a data URI whose MIME type, between "data:" and the first ';', is in
        /// the pair table. For example, "data:image/png;base64,..." yields "image/png" and so
        /// ".png". A URI with no ';' is rejected.
        /// </summary>
        public static bool IsImageData(string text, out string extension)
        {
            extension = null;
            if (!text.StartsWith("data:", StringComparison.InvariantCulture))
            {
                return false;
            }

            int indexOfSemicolon = text.IndexOf(';');
            if (indexOfSemicolon == -1)
            {
                return false;
            }

            string mimeType = text.Substring(5, indexOfSemicolon - 5);
            for (int i = 0; i < imageMimeTypesAndExtensions.Length; i += 2)
            {
                if (mimeType.Equals(imageMimeTypesAndExtensions[i], StringComparison.InvariantCultureIgnoreCase))
                {
                    extension = imageMimeTypesAndExtensions[i + 1];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches on the ending of the whole text, so a URL that has a query string after ".png"
        /// is not taken as an image.
        /// </summary>
        public static bool IsImageUrl(string text, out string extension)
        {
            if (!IsUrl(text))
            {
                extension = null;
                return false;
            }

            foreach (string ext in imageExtensions)
            {
                if (text.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    extension = ext;
                    return true;
                }
            }

            extension = null;
            return false;
        }


        /// <summary>
        /// Unlike IsImageUrl, this makes a network request and reads the content-type header. It
        /// fails when there is no response or when the header value is not exactly one of the
        /// listed MIME types.
        /// </summary>
        public static bool IsImageUrlBasedOnResponseHeader(string url, out string extension)
        {
            if (!IsUrl(url))
            {
                extension = null;
                return false;
            }
            
            var response = WebUtilities.DownloadUrlResponse(url);
            if (response != null)
            {
                string mimeType = response.GetResponseHeader("content-type");
                // The response is closed as soon as the header is read, before the table lookup.
                response.Close();

                for (int i = 0; i < imageMimeTypesAndExtensions.Length; i += 2)
                {
                    if (mimeType.Equals(imageMimeTypesAndExtensions[i], StringComparison.InvariantCultureIgnoreCase))
                    {
                        extension = imageMimeTypesAndExtensions[i + 1];
                        return true;
                    }
                }
            }

            extension = null;
            return false;
        }

        /// <summary>
        /// The file must exist, and its path must end in one of the listed extensions; the file's
        /// contents are never examined.
        /// </summary>
        public static bool IsImageFile(string text, out string extension)
        {
            if (!File.Exists(text))
            {
                extension = null;
                return false;
            }

            foreach (string ext in imageExtensions)
            {
                if (text.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    extension = ext;
                    return true;
                }
            }

            extension = null;
            return false;
        }

        /// <summary>
        /// Decodes the image at inPath and calls Encode with no arguments, which SkiaSharp encodes
        /// as PNG.
        /// </summary>
        public static void WriteImageAsPng(string inPath, string outPath)
        {
            using var image = SKImage.FromEncodedData(inPath);
            using var data = image.Encode();
            // Create truncates, so no old bytes are left after a shorter image.
            using (var fileStream = new FileStream(outPath, FileMode.Create))
            {
                var writer = new BinaryWriter(fileStream);
                writer.Write(data.AsSpan().ToArray());
            }
        }

        /// <summary>
        /// Decodes the stream and re-encodes it with the default PNG encoding. The caller must
        /// dispose the stream it gets back.
        /// </summary>
        public static System.IO.Stream WebpToPng(System.IO.Stream inStream)
        {
            var data = SKImage.FromEncodedData(inStream).Encode();
            return data.AsStream();
        }

        public static bool IsUrl(string text)
        {
            var matches = UrlRx.Matches(" " + text);
            if (matches.Count != 1)
            {
                return false;
            }

            if (matches[0].Index != 0 || matches[0].Length != text.Length + 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes either the decoded payload of a data URI or the downloaded bytes to path, then
        /// runs finishedAction. Any exception deletes whatever was written and is logged, and
        /// finishedAction is then not called.
        /// </summary>
        internal static async Task DownloadFileAsync(string remoteAddress, string path, System.Action finishedAction)
        {
            try
            {
                Directory.CreateDirectory(Directory.GetParent(path).FullName);
                string extension;
                if (IsImageData(remoteAddress, out extension))
                {
                    // The payload begins after the first comma of the data URI; it is base64 only
                    // when the header says so, otherwise it is percent-encoded text.
                    var fileBytesStartIndex = remoteAddress.IndexOf(',');
                    var payload = remoteAddress.Substring(fileBytesStartIndex + 1);
                    var fileBytes = remoteAddress.Substring(0, fileBytesStartIndex).EndsWith(";base64", StringComparison.OrdinalIgnoreCase) ? Convert.FromBase64String(payload) : System.Text.Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
                    File.WriteAllBytes(path, fileBytes);
                }
                else
                {
                    // The using closes the file before control reaches the catch, so File.Delete
                    // can remove a partly downloaded file.
                    using (var fileStream = File.Create(path))
                    {
                        await DownloadToStreamAsync(remoteAddress, fileStream);
                    }
                }

                finishedAction();
            }
            catch (Exception e)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                logger.Error(LogMessage.Create($"Exception downloading {remoteAddress} to {path}: {e}"));
            }
        }

        /// <summary>
        /// Returns the response body decoded as UTF-8, or null after logging if the download fails.
        /// </summary>
        internal static async Task<string> DownloadStringAsync(string remoteAddress)
        {
            try
            {
                // The 10000 is only the starting capacity, and the stream grows for larger bodies.
                using (var stream = new MemoryStream(10000))
                {
                    await DownloadToStreamAsync(remoteAddress, stream);
                    return System.Text.Encoding.UTF8.GetString(stream.ToArray());
                }
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create($"Exception downloading {remoteAddress}: {e}"));
            }
            return null;
        }

        private static async Task DownloadToStreamAsync(string remoteAddress, Stream outputStream)
        {
            using (var stream = await httpClient.GetStreamAsync(remoteAddress))
            {
                await stream.CopyToAsync(outputStream);
            }
        }

        /// <summary>
        /// CreateNew makes an existing destination file throw. That exception is caught and logged,
        /// and finishedAction is skipped.
        /// </summary>
        internal static async Task CopyFileAsync(string sourceFile, string destFile, System.Action finishedAction)
        {
            try
            {
                Directory.CreateDirectory(Directory.GetParent(destFile).FullName);
                using (var sourceStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, 100000, FileOptions.Asynchronous | FileOptions.SequentialScan))
                using (var destinationStream = new FileStream(destFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 100000, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    await sourceStream.CopyToAsync(destinationStream);
                finishedAction();
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create($"Exception copying {sourceFile} to {destFile}: {e}"));
            }
        }

        public static string GetYouTubeImageUrl(string videoId)
        {
            return "https://img.youtube.com/vi/" + videoId + "/maxresdefault.jpg";
        }

        public static bool IsYouTubeImageUrl(string url)
        {
            return url.StartsWith("https://img.youtube.com/vi/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike IsImageData, this accepts only base64 data URIs and also returns the decoded
        /// bytes. A MIME type not in the table leaves extension null, and the method returns false.
        /// </summary>
        internal static bool IsEmbeddedImage(string url, out string extension, out byte[] data)
        {
            data = null;
            extension = null;
            if (!url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Strips the "data:" prefix so the index found below is measured from the start of the
            // MIME type.
            url = url.Substring(5);
            int startOfBase64 = url.IndexOf(";base64,", StringComparison.OrdinalIgnoreCase);
            if (startOfBase64 == -1)
            {
                return false;
            }

            string mimeType = url.Substring(0, startOfBase64);
            for (int i = 0; i < imageMimeTypesAndExtensions.Length; i += 2)
            {
                if (mimeType.Equals(imageMimeTypesAndExtensions[i], StringComparison.InvariantCultureIgnoreCase))
                {
                    extension = imageMimeTypesAndExtensions[i + 1];
                }
            }

            if (extension == null)
            {
                return false;
            }

            // The 8 skips the length of ";base64,", so decoding starts at the first payload
            // character.
            data = Convert.FromBase64String(url.Substring(startOfBase64 + 8));
            return true;
        }

        /// <summary>
        /// Types with no case here get the empty string. To-do and done bullets share "checkboxes".
        /// </summary>
        public static string GetHtmlTagFromParagraphType(ParagraphType paragraphType)
        {
            var tag = "";
            switch (paragraphType)
            {
                case ParagraphType.Heading1:
                    tag = "h1";
                    break;
                case ParagraphType.Heading2:
                    tag = "h2";
                    break;
                case ParagraphType.Heading3:
                    tag = "h3";
                    break;
                case ParagraphType.BulletUnordered:
                    tag = "bullets";
                    break;
                case ParagraphType.BulletOrdered:
                    tag = "numbers";
                    break;
                case ParagraphType.BulletTodo:
                    tag = "checkboxes";
                    break;
                case ParagraphType.BulletDone:
                    tag = "checkboxes";
                    break;
                case ParagraphType.Code:
                    tag = "pre";
                    break;
                case ParagraphType.Normal:
                    tag = "p";
                    break;
            }
            return tag;
        }
    }
}
