using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Linq;

using WelreLio.Sys;
using SkiaSharp;
using WelreLio.Sys.Logging;

namespace Keza.Type
{
    public class TypefaceLoadedEventArgs : EventArgs
    {
        /// <summary>
        /// True when the loaded font was a lightweight preview sample rather than a full family.
        /// </summary>
        public readonly bool IsSample;

        public TypefaceLoadedEventArgs(bool isSample)
        {
            IsSample = isSample;
        }
    }

    /// <summary>
    /// This class keeps a library of TTF fonts in memory.
    /// It loads several fonts from resource into memory when initialized.
    /// It allows user to query for the best matching font, given family name, weight,
    /// width, and slant.
    /// </summary>
    public class TypefaceStorage
    {
        /// <summary>
        /// This event is raised when a typeface has been loaded.
        /// </summary>
        public EventHandler<TypefaceLoadedEventArgs> NewTypefaceLoaded;

        private static readonly ILogger logger = LogManager.GetLogger("Keza.Type.TypefaceStorage");
        /// <summary>
        /// Created on first use; the constructor loads every bundled and downloaded font
        /// synchronously.
        /// </summary>
        internal static TypefaceStorage Instance = new TypefaceStorage();

        SKTypeface defaultTypeface = null;

        // Typefaces that are loaded into memory from Resource files or from Supplementary fonts.
        List<SKTypeface> loadedTypefaces = new List<SKTypeface>();
        // The family names for above - used for caching.
        HashSet<string> loadedTypefaceFamilyNames = new HashSet<string>();
        // The family name each loaded typeface is registered under, which can differ from its own
        // FamilyName (condensed Roboto, or a download named by its folder).
        ConcurrentDictionary<SKTypeface, string> registeredFamilyNames = new ConcurrentDictionary<SKTypeface, string>();

        // All typefaces listed here have been loaded from local files with Sample=True.
        // This is because a sample is being used, and it's smaller than the full typeface.
        // Keyed by font family name.
        Dictionary<string, SKTypeface> sampleTypefaces = new Dictionary<string, SKTypeface>();

        // Font families that are currently being downloaded.
        HashSet<string> downloadingFontFamilies = new HashSet<string>();
        // Sample font families that are currently being downloaded.
        HashSet<string> downloadingSampleFontFamilySafeNames = new HashSet<string>();

        object loadingFontsLock = new object();
        object sampleFontLoadingLock = new object();

        private TypefaceStorage()
        {
            defaultTypeface = SKTypeface.CreateDefault();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            LoadResourceFonts();
            LoadDownloadedFonts();
            logger.Info(LogMessage.Create($"Loaded {loadedTypefaces.Count} fonts in {sw.ElapsedMilliseconds}"));
        }

        private void LoadResourceFonts()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] resourceNames = assembly.GetManifestResourceNames();
            lock (loadingFontsLock)
            {
                foreach (string resourceName in resourceNames)
                {
                    if (resourceName.EndsWith(".ttf", StringComparison.InvariantCultureIgnoreCase) ||
                        resourceName.EndsWith(".otf", StringComparison.InvariantCultureIgnoreCase))
                    {
                        SKTypeface tf = SKTypeface.FromStream(assembly.GetManifestResourceStream(resourceName));
                        loadedTypefaces.Add(tf);
                        string name = tf.FamilyName;
                        // Roboto's condensed faces report the family "Roboto", so a width of 3 is
                        // used to register them under their own name.
                        if (name == "Roboto" && tf.FontWidth == 3)
                        {
                            name = "Roboto Condensed";
                        }
                        loadedTypefaceFamilyNames.Add(name);
                        registeredFamilyNames[tf] = name;
                        logger.Info(LogMessage.Create($"Loaded {resourceName} - \"{name}\" Weight:{tf.FontWeight} Slant:{tf.FontSlant} Width:{tf.FontWidth}"));
                    }
                }
            }
        }

        private void LoadDownloadedFonts()
        {
            if (!Directory.Exists(KezaPreferences.FontFolderPath))
            {
                return;
            }
            lock (loadingFontsLock)
            {
                foreach (string dir in Directory.EnumerateDirectories(KezaPreferences.FontFolderPath))
                {
                    var safeName = Path.GetFileName(dir);
                    // This folder holds the preview sample files, not full families.
                    if (safeName == "samples")
                    {
                        continue;
                    }
                    bool alreadyLoaded = false;
                    // Skips folders whose family is already registered, so calling this again
                    // after a download loads only new families.
                    foreach (var typeface in FontFamilies)
                    {
                        if (GetFontFamilySafeName(typeface) == safeName)
                        {
                            alreadyLoaded = true;
                            break;
                        }
                    }
                    if (alreadyLoaded)
                    {
                        continue;
                    }
                    foreach (string filename in Directory.EnumerateFiles(dir))
                    {
                        if (filename.EndsWith(".ttf", StringComparison.InvariantCultureIgnoreCase) ||
                            filename.EndsWith(".otf", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The registered name comes from the folder name, not from the font
                            // file, so it must round-trip through the safe-name conversion.
                            string name = GetRealFontFamilyNameFromSafeName(safeName);
                            SKTypeface tf = SKTypeface.FromStream(File.Open(filename, FileMode.Open, FileAccess.Read), 0);
                            registeredFamilyNames[tf] = name;
                            loadedTypefaces.Add(tf);
                            loadedTypefaceFamilyNames.Add(name);
                            logger.Info(LogMessage.Create($"Loaded {Path.GetFullPath(filename)} - \"{name}\" Weight:{tf.FontWeight} Slant:{tf.FontSlant} Width:{tf.FontWidth}"));
                            // Verify that our method of converting between font safename to real name and back is working.
                            string safeNameAgain = GetFontFamilySafeName(name);
                            // The conversion is lossy: any non-alphanumeric character becomes '_'
                            // and every '_' becomes a space, so names with hyphens or similar fail
                            // to round-trip.
                            if (safeNameAgain != safeName)
                            {
                                logger.Error(LogMessage.Create("Font family name mismatch with safeName for " + name + " - " + Path.GetFullPath(filename) + "."));
                            }
                        }
                    }
                }
            }
        }

        public static string GetFontFamilySafeName(string name)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
            {
                // Only ASCII letters and digits are kept; for example "Open Sans" becomes
                // "Open_Sans".
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('_');
                }
            }
            return sb.ToString();
        }

        public static string GetRealFontFamilyNameFromSafeName(string safename)
        {
            return safename.Replace('_', ' ');
        }

        private void InitiateDownload(string fontFamily)
        {
            // If this is thread unsafe, this might call the same download twice. Oh well
            downloadingFontFamilies.Add(fontFamily);

            string safeName = GetFontFamilySafeName(fontFamily);
            string zipFilename = safeName + ".zip";
            string downloadUri = KezaPreferences.FontDownloadBase + zipFilename;
            logger.Info(LogMessage.Create("Downloading " + fontFamily + " from " + downloadUri));

            string parentFolder = Path.Combine(KezaPreferences.FontFolderPath, safeName);
            string zipFilePath = Path.Combine(parentFolder, zipFilename);
            // The callback runs after the zip is fetched: extract, delete the zip, load the new
            // fonts, then clear the downloading mark. Clearing the typeface cache must come after
            // loading so stale substitute results are dropped before listeners redraw.
            KezaUtilities.DownloadFileAsync(downloadUri, zipFilePath, () =>
            {
                logger.Info(LogMessage.Create("Download of " + fontFamily + " complete"));
                FileUtility.Unzip(zipFilePath, parentFolder, false);
                logger.Info(LogMessage.Create("Extracted " + fontFamily + " to " + Path.GetFullPath(parentFolder)));
                File.Delete(zipFilePath);
                LoadDownloadedFonts();
                downloadingFontFamilies.Remove(fontFamily);
                TypefaceManager.Instance.ClearCache();
                NewTypefaceLoaded?.Invoke(this, new TypefaceLoadedEventArgs(false));
            });
        }

        #region Sample progressive font download methods

        private static string GetSampleFontFilePath(string fontFamily)
        {
            var safeName = GetFontFamilySafeName(fontFamily);
            // Samples live in a shared "samples" folder, named by safe name.
            return Path.Combine(Path.Combine(KezaPreferences.FontFolderPath, "samples"), safeName + ".ttf");
        }

        /// <summary>
        /// Initiates a download of the sample font from the cloud. This is a file that
        /// has all the character of the full TTF except the kerning data.
        /// </summary>
        private void InitiateSampleDownload(string fontFamily)
        {
            // If this is thread unsafe, this might call the same download twice. Oh well
            var safeName = GetFontFamilySafeName(fontFamily);
            downloadingSampleFontFamilySafeNames.Add(safeName);

            string downloadUri = KezaPreferences.FontDownloadBase + safeName + "/" + LocationConstants.SampleFontFilename;
            logger.Info(LogMessage.Create("Downloading sample of " + fontFamily + " from " + downloadUri));

            string filename = GetSampleFontFilePath(fontFamily);
            KezaUtilities.DownloadFileAsync(downloadUri, filename, () =>
            {
                logger.Info(LogMessage.Create("Download sample of " + fontFamily + " complete"));
                // The sample is not loaded here; GetSKTypefaceInternal loads it from disk on the
                // next request after the cache is cleared.
                downloadingSampleFontFamilySafeNames.Remove(safeName);
                TypefaceManager.Instance.ClearCache();
                NewTypefaceLoaded?.Invoke(this, new TypefaceLoadedEventArgs(true));
            });
        }

        /// <summary>
        /// Returns true if a font is already loaded or being downloaded.
        /// User shouldn't request a download if this is true.
        /// </summary>
        public static bool IsFontInstalledOrDownloading(string fontFamily)
        {
            if (fontFamily == null)
            {
                // A null family is reported as installed so that no download is requested for it.
                return true;
            }
            return Instance.loadedTypefaceFamilyNames.Contains(fontFamily) || Instance.downloadingFontFamilies.Contains(fontFamily);
        }

        /// <summary>
        /// Finds list of locally loaded font names.
        /// </summary>
        public static string[] GetLocalFontNames()
        {
            List<string> names = Instance.loadedTypefaceFamilyNames.ToList();
            names.Sort();
            return names.ToArray();
        }

        /// <summary>
        /// Returns true if we're in the process of downloading the sample for this font.
        /// User should not request another download if this is true.
        /// </summary>
        private static bool IsSampleFontDownloading(string fontFamily)
        {
            var safeName = GetFontFamilySafeName(fontFamily);
            return Instance.downloadingSampleFontFamilySafeNames.Contains(safeName);
        }

        /// <summary>
        /// Returns true if the local sample file is already downloaded.
        /// </summary>
        private static bool IsSampleFontAvailable(string fontFamily)
        {
            var filePath = GetSampleFontFilePath(fontFamily);
            // An empty file counts as not available, covering a download that created the file but
            // wrote nothing yet.
            return File.Exists(filePath) && (new FileInfo(filePath)).Length > 0;
        }

        #endregion

        /// <summary>
        /// Requests a font be downloaded. This should be the primary font for the object,
        /// and this will be downloaded at max priority, while others will be downloaded at
        /// lower priority.
        /// </summary>
        internal static void RequestPrimaryFontFamily(string fontFamily)
        {
            // Returns without action if the family is loaded or already downloading, so repeated
            // calls start one download.
            if (IsFontInstalledOrDownloading(fontFamily)) {
                return;
            }
            Instance.InitiateDownload(fontFamily);
        }

        internal string[] FontFamilies { get { return loadedTypefaceFamilyNames.ToArray(); } }

        internal static SKTypeface GetSKTypeface(string fontFamily, int weight, int width, SKFontStyleSlant fontStyleSlant, bool useSampleFont)
        {
            return Instance.GetSKTypefaceInternal(fontFamily, weight, width, fontStyleSlant, useSampleFont);
        }

        private SKTypeface GetSKTypefaceInternal(string fontFamily, int weight, int width, 
            SKFontStyleSlant fontStyleSlant, bool useSampleFont)
        {
            if (String.IsNullOrEmpty(fontFamily))
            {
                return defaultTypeface;
            }

            if (useSampleFont)
            {
                lock(sampleFontLoadingLock)
                {
                    // Samples are used only while the full family is neither loaded nor
                    // downloading. Once the full font starts downloading, matching falls through
                    // to the loaded faces, which yields a substitute until it arrives.
                    if (!IsFontInstalledOrDownloading(fontFamily))
                    {
                        if (sampleTypefaces.ContainsKey(fontFamily))
                        {
                            return sampleTypefaces[fontFamily];
                        }
                        else if (IsSampleFontAvailable(fontFamily))
                        {
                            // The sample font has been downloaded. It's got metadata but not kerning data.
                            string filename = GetSampleFontFilePath(fontFamily);
                            SKTypeface tf;

                            try
                            {
                                tf = SKTypeface.FromStream(File.Open(filename, FileMode.Open, FileAccess.Read), 0);
                                // On a null or unreadable file nothing is cached, so the load is
                                // retried on the next call.
                                if (tf == null)
                                {
                                    logger.Warn(LogMessage.Create("Failed to load typeface from file " + filename + "."));
                                }
                                else
                                {
                                    logger.Info(LogMessage.Create($"Loaded sample font \"{tf.FamilyName}\" Weight:{tf.FontWeight} Slant:{tf.FontSlant} Width:{tf.FontWidth}"));
                                    sampleTypefaces[fontFamily] = tf;
                                    return tf;
                                }
                            }
                            catch (IOException)
                            {
                                // Possibly trying to open the file before download is complete.
                                logger.Warn(LogMessage.Create(@"Failed to open file " + filename + @" - download may not be complete."));
                            }
                        }
                        else if (!IsSampleFontDownloading(fontFamily))
                        {
                            // Sample of this font is not available locally, so lets download it, since we'll need it shortly.
                            InitiateSampleDownload(fontFamily);
                        }
                    }
                }
            }

            // Go through all typefaces we've loaded, and pick one that seems close. This should work even before progressive
            // loading is complete (there will just be no family name match, so we'll get a substitute)
            SKTypeface ret = defaultTypeface;
            // -1 means no candidate yet; with no loaded faces the default typeface is returned.
            float retDist = -1f;
            foreach (SKTypeface typeface in loadedTypefaces)
            {
                // Calculate factors, fractional artifacts to prioritize between family, weight, width, and slant.
                // The highest priority is family name. In a tie with family name, the weight is second
                // widthDelta will be 0-1, where 0 is exact match, 1 is furthest we'll ever see.
                // width is on a 0-8 scale (special undocumented). Normal=5
                float fFamilyDelta = (registeredFamilyNames[typeface] == fontFamily) ? 0 : 1; // Family name match
                // Weights are on a 100–900 scale, so dividing by 800 maps the largest gap to 1.
                // Requesting 300: a 500 face gives 0.25, a 100 face also 0.25, and the heavier one
                // is raised by 0.001.
                float fWeightDelta = Math.Abs(typeface.FontWeight - weight) / 800.0f;
                if (typeface.FontWeight > weight)
                {
                    // If the weight is a tie, we prefer a font of weight no heavier than spec'd weight, i.e.
                    // if the spec is 300, we'd prefer 300 > 100 > 500 > 900.
                    fWeightDelta += 0.001f;
                }
                float fWidthDelta = Math.Abs(typeface.FontWidth - width) / 8.0f;
                float fSlantDelta = 0.0f;
                if (typeface.FontSlant != fontStyleSlant)
                {
                    if (fontStyleSlant == SKFontStyleSlant.Upright || typeface.FontSlant == SKFontStyleSlant.Upright)
                    {
                        // Upright against italic or oblique costs 1; italic against oblique costs
                        // only 0.01.
                        fSlantDelta = 1.0f;
                    }
                    else
                    {
                        fSlantDelta = 0.01f;
                    }
                }
                // Weights: family 100, width 20, slant 20, weight 10. A family match always beats
                // any mix of the other terms, whose sum is at most about 50.
                float distance = fFamilyDelta * 100 + fWeightDelta * 10 + fWidthDelta * 20 + fSlantDelta * 20;
                // Strictly smaller distance is required, so among equal scores the first loaded
                // face wins.
                if ((retDist == -1) || (retDist > distance))
                {
                    retDist = distance;
                    ret = typeface;
                }
            }
            return ret;
        }
    }
}
