/*
 * Builds a paged, filtered preview of font families as one markup string. Family name lists for
 * each sort order are downloaded into a static dictionary keyed by sort, either all up front by
 * Init or one at a time on first request. GetFontSelectionInfoAsync splits the chosen list into
 * names, filters them by query and local availability, skips skipCount matches, and writes a
 * two-line entry for up to MaxFontsToShow of the rest. FontSelectionInfo returns that markup with
 * counts and the displayed families in order, so a markup line maps back to its family.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Text;

using WelreLio.Sys.Logging;
using WelreLio.SkiaCommon;

namespace Keza.Type
{
    /// <summary>
    /// Returns info about a selection of fonts based on a query.
    /// </summary>
    public class FontSelectionHelper
    {
        public class FontSelectionInfo
        {
            public string markdown;
            /// <summary>
            /// Counts passing families after the skipped ones, including those past the display
            /// limit: with 40 passing and skipCount 10 it ends at 30 while displayCount stops at
            /// 25.
            /// </summary>
            public int matchCount;
            public int displayCount;
            public int skipCount;
            /// <summary>
            /// Gets the font family of the font on the given line.
            /// Returns null on an invalid line.
            /// </summary>
            public string GetFamilyAtLine(int line)
            {
                if (line < 0 || line >= fontFamilies.Count * 2)
                {
                    return null;
                }
                return fontFamilies[line / 2];
            }
            public List<string> fontFamilies = new List<string>();
        }

        public const int MaxFontsToShow = 25;
        private const string pangram = "The quick brown fox jumps over a lazy dog.";

        private static readonly ILogger logger = LogManager.GetLogger("Keza.Type.FontSelectionHelper");
        static Dictionary<FontFamilySort, string> sortedNamesDict = new Dictionary<FontFamilySort, string>();
        /// <summary>
        /// Set on the first Init call and never cleared, so later calls return at once, even while
        /// the first is still downloading.
        /// </summary>
        private static bool isInitializing = false;


        public static async Task Init()
        {
            if (isInitializing)
            {
                return;
            }
            isInitializing = true;

            Stopwatch sw = new Stopwatch();
            sw.Start();
            await DownloadSortedNames(FontFamilySort.Popularity);
            await DownloadSortedNames(FontFamilySort.Alpha);
            await DownloadSortedNames(FontFamilySort.Trending);
            await DownloadSortedNames(FontFamilySort.Date);
            await DownloadSortedNames(FontFamilySort.Style);
            logger.Info(LogMessage.Create($"Downloaded font lists in {sw.ElapsedMilliseconds}"));
        }

        public static async Task DownloadSortedNames(FontFamilySort fontFamilySort)
        {
            string url = KezaPreferences.FontDownloadBase;
            switch (fontFamilySort)
            {
                case FontFamilySort.Popularity:
                    url += LocationConstants.NamesByPopularityFileName;
                    break;
                case FontFamilySort.Alpha:
                    url += LocationConstants.NamesFileName;
                    break;
                case FontFamilySort.Date:
                    url += LocationConstants.NamesByDateFileName;
                    break;
                case FontFamilySort.Trending:
                    url += LocationConstants.NamesByTrendingFileName;
                    break;
                case FontFamilySort.Style:
                    url += LocationConstants.NamesByStylesFileName;
                    break;
            }
            // Whatever the download returns is stored, null included; a stored null later makes
            // GetFontSelectionInfoAsync list local font names instead.
            sortedNamesDict[fontFamilySort] = await KezaUtilities.DownloadStringAsync(url);
        }

        public static async Task<FontSelectionInfo> GetFontSelectionInfoAsync(
                FontFamilySort fontFamilySort,
                string query,
                bool onlyLocallyDownloadedFonts,
                string sampleText,
                string textColor,
                int skipCount)
        {
            // Only the first line of the sample is kept, so each entry spans exactly two lines as
            // GetFamilyAtLine expects.
            if (sampleText != null && sampleText.Contains("\n"))
            {
                sampleText = sampleText.Substring(0, sampleText.IndexOf("\n"));
            }

            FontSelectionInfo ret = new FontSelectionInfo();
            StringBuilder sb = new StringBuilder();
            ret.matchCount = 0;
            ret.displayCount = 0;
            ret.skipCount = skipCount;
            // Lists not yet fetched by Init are downloaded here before use.
            if (!sortedNamesDict.ContainsKey(fontFamilySort))
            {
                await DownloadSortedNames(fontFamilySort);
            }
            string sortedTxt = sortedNamesDict[fontFamilySort];
            string[] names;
            if (sortedTxt == null)
            {
                names = TypefaceStorage.GetLocalFontNames();
            }
            else
            {
                names = sortedTxt.Split(new char[] { '\n' });
            }
            string sample = string.IsNullOrEmpty(sampleText) ? pangram : sampleText;
            int skipped = 0;
            foreach (string fontFamily in names)
            {
                // A null or blank query passes every name; otherwise it is a case-insensitive
                // substring test, so "mono" passes "Roboto Mono".
                if (query == null || string.IsNullOrEmpty(query.Trim()) || fontFamily.IndexOf(query, StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    // Families still downloading also pass this filter, since
                    // IsFontInstalledOrDownloading counts them.
                    if (!onlyLocallyDownloadedFonts || TypefaceStorage.IsFontInstalledOrDownloading(fontFamily))
                    {
                        // Skipped families are left out of matchCount too; skipCount 25 starts the
                        // listing at the 26th passing family.
                        if (skipped < ret.skipCount)
                        {
                            skipped++;
                            continue;
                        }
                        if (ret.displayCount < MaxFontsToShow)
                        {
                            if (ret.displayCount > 0)
                            {
                                sb.Append("\n");
                            }
                            sb.Append(fontFamily + ":(style=\"color:#bbbbbb;font-size:0.75em;\"):\n");
                            sb.Append(sample);
                            // textColor goes straight after '#', so it is given as hex digits
                            // without the hash.
                            sb.Append(@":(style=""font-family:." + fontFamily + ";color:#" + textColor + "\"):");
                            ret.fontFamilies.Add(fontFamily);
                            ret.displayCount++;
                        }
                        ret.matchCount++;
                    }
                }
            }
            ret.markdown = sb.ToString();
            return ret;
        }
    }
}
