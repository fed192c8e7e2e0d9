using System;
using System.Collections.Generic;

using WelreLio.SkiaCommon;
using Keza.View;
using System.Linq;
using SkiaSharp;
using WelreLio.Sys.Logging;

namespace Keza.Type
{
    public class TypefaceManager
    {
        private static readonly ILogger logger = LogManager.GetLogger("Keza.Type.TypefaceManager");
        /// <summary>
        /// Index 0 of each array is the default family; the variable-width array is also the
        /// fallback list in FindFirstAvailableFontFamily.
        /// </summary>
        string[] defaultFixedWidthFontFamilies = { "Roboto Mono" };
        string[] defaultVariableWidthFontFamilies = { "Roboto" };

        /// <summary>
        /// Process-wide singleton; the constructor is private.
        /// </summary>
        public static readonly TypefaceManager Instance = new TypefaceManager();

        SKTypeface defaultTypeface = null;
        object typefaceCacheLock = new object();
        Dictionary<TypefaceInfo, CachedTypeface> typefaceCache = new Dictionary<TypefaceInfo, CachedTypeface>();

       public string FixedWidthFontFamily { private set; get; }
        public string DefaultVariableWidthFontFamily { private set; get; }
        private TypefaceManager()
        {
            FixedWidthFontFamily = defaultFixedWidthFontFamilies[0];
            DefaultVariableWidthFontFamily = defaultVariableWidthFontFamilies[0];
        }

        /// <summary>
        /// Loops through the family names in preferredFontFamilies[],
        /// and returns the first one that matches an available font in TypefaceStorage.
        /// If none are available and allowFallback is true, returns the first available in defaultVariableWidthFontFamilies[].
        /// </summary>
        /// <param name="preferredFontFamilies">Font family names to choose from.</param>
        /// <param name="allowFallback">If true, it will fall back to the items in defaultVariableWidthFontFamilies
        /// if none of the preferred items are available.</param>
        /// <returns>Returns a string, or null if preferredFontFamilies is null, or if none
        /// of the family names are available.</returns>
        public string FindFirstAvailableFontFamily(string[] preferredFontFamilies, bool allowFallback)
        {
            // An empty array is not handled here: indexing element 0 below would throw.
            if (preferredFontFamilies == null)
            {
                return null;
            }

            // Request downloading of first font, since we know this will be used.
            TypefaceStorage.RequestPrimaryFontFamily(preferredFontFamilies[0]);

            string ret = null;
            foreach (string fontFamily in preferredFontFamilies)
            {
                // Matches exact family names, case-sensitive, against fonts already loaded in
                // memory.
                if (TypefaceStorage.Instance.FontFamilies.Any(f => f == fontFamily))
                {
                    ret = fontFamily;
                    break;
                }
            }
            if (ret == null && allowFallback)
            {
                // The recursive call passes false so the fallback never recurses again.
                ret = FindFirstAvailableFontFamily(defaultVariableWidthFontFamilies, false);
            }
            return ret;
        }

        public void ClearCache()
        {
            lock (typefaceCacheLock)
            {
                typefaceCache.Clear();
            }
        }

        /// <summary>
        /// Struct to identify a typeface.
        /// </summary>
        struct TypefaceInfo
        {
            /// <summary>
            /// Used as a dictionary key in the typeface cache, so every field takes part in
            /// equality; adding a field changes cache identity.
            /// </summary>
            public bool isEmoji;
            public bool isExtendedCharacters;
            public bool useSampleFont;
            public string fontFamily;
            public int weight;
            public SKFontStyleWidth width;
            public SKFontStyleSlant fontStyleSlant;
        }

        /// <summary>
        /// Given parameters, it returns a struct that identifies the particular typeface.
        /// </summary>
        /// <param name="textSequence">Attributes of the text</param>
        private TypefaceInfo GetTypefaceInfo(TextSequence textSequence, bool useFixedWidthFont)
        {
            TypefaceInfo info = new TypefaceInfo();
            info.isEmoji = textSequence.IsEmoji;
            // Emoji keys leave all other fields at their defaults, so every emoji sequence shares
            // one cache entry.
            if (info.isEmoji)
            {
                return info;
            }
            if (textSequence.FontFamily != null)
            {
                info.fontFamily = textSequence.FontFamily;
                // The sample-font flag is taken only when an explicit family is given.
                info.useSampleFont = textSequence.UseSampleFont;
            }
            else
            {
                info.fontFamily = TypefaceManager.Instance.DefaultVariableWidthFontFamily;
            }
            if (textSequence.IsExtendedCharacters)
            {
                info.isExtendedCharacters = textSequence.IsExtendedCharacters;
                var glyphs = SkiaTextHelper.Instance.GetEmojiGlyphs(textSequence.Text);
                // Extended-character text that contains emoji glyphs is routed to the emoji
                // typeface.
                if (glyphs.Length > 0)
                {
                    info.isEmoji = true;
                }
            }
            else if (textSequence.IsFixedWidth || useFixedWidthFont)
            {
                info.fontFamily = TypefaceManager.Instance.FixedWidthFontFamily;
            }
            info.weight = textSequence.Weight;
            // Width is always Normal here, so cache keys never differ by width.
            info.width = SKFontStyleWidth.Normal;
            info.fontStyleSlant = textSequence.Style == TextSequence.TextStyle.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
            return info;
        }

        /// <summary>
        /// This structure holds the results of the cached process of
        /// finding the appropriate typeface for a font family and desired weight.
        /// </summary>
        class CachedTypeface
        {
            public SKTypeface typeface;
            public bool isSubstituteFont;
            public bool needsFakeBold;
            public bool needsFakeItalic;
        }

        /// <summary>
        /// Gets the SKTypeface to use with the font family specified in an TextSequence object.
        /// </summary>
        /// <param name="textSequence">Text object to inspect.</param>
        /// <param name="useFixedWidthFont">Override font family in textSequence with default fixed width font family.</param>
        /// <param name="isSubstituteFont">Returns true if font family in textSequence isn't available, and substituted with another.</param>
        /// <param name="needsFakeBold">Returns true if desired boldness (textSequence.weight) is greater than substitute font plus threshold.</param>
        /// <param name="needsFakeItalic">Returns true if font doesn't have italic font and TextSequence.Style == Italic</param>
        public SKTypeface GetTypeface(TextSequence textSequence, bool useFixedWidthFont,
            out bool isSubstituteFont, out bool needsFakeBold, out bool needsFakeItalic)
        {
            TypefaceInfo info = GetTypefaceInfo(textSequence, useFixedWidthFont);
            return GetTypeface(info, textSequence.Text, textSequence.BaseWeight, out isSubstituteFont, out needsFakeBold, out needsFakeItalic);
        }

        private SKTypeface GetTypeface(TypefaceInfo info, string text, int baseWeight, 
            out bool isSubstituteFont, out bool needsFakeBold, out bool needsFakeItalic)
        {
            lock (typefaceCacheLock)
            {
                // Cache hits skip all lookup and download requests; ClearCache is called after
                // downloads so new fonts are picked up.
                if (typefaceCache.ContainsKey(info))
                {
                    isSubstituteFont = typefaceCache[info].isSubstituteFont;
                    needsFakeBold = typefaceCache[info].needsFakeBold;
                    needsFakeItalic = typefaceCache[info].needsFakeItalic;
                    return typefaceCache[info].typeface;
                }
                SKTypeface typeface;
                if (info.isEmoji)
                {
                    typeface = SkiaTextHelper.Instance.GetEmojiTypeface();
                }
                else if (info.isExtendedCharacters)
                {
                    // A leading high surrogate (0xD800–0xDBFF) returns the default typeface
                    // without caching. Empty text would throw here.
                    char c = text[0];
                    if (c >= 0xD800 && c <= 0xDBFF)
                    {
                        isSubstituteFont = false;
                        needsFakeBold = false;
                        needsFakeItalic = false;
                        return defaultTypeface;
                    }
                    // Extended-character results are not cached, since the chosen typeface depends
                    // on the text itself.
                    typeface = SkiaTextHelper.Instance.GetTypefaceForString(info.fontFamily, info.weight, SKFontStyleWidth.Normal, info.fontStyleSlant, null, text);
                    isSubstituteFont = false;
                    needsFakeBold = false;
                    needsFakeItalic = false;
                    return typeface;
                }
                else
                {
                    typeface = TypefaceStorage.GetSKTypeface(info.fontFamily, info.weight,
                            (int)info.width, info.fontStyleSlant, info.useSampleFont);
                }
                isSubstituteFont = (typeface.FamilyName != info.fontFamily);
                // Fake bold is needed only when the text asks for a non-base weight and the
                // matched face is lighter by more than the threshold. For example 700 requested
                // against a 400 face gives a difference of 300.
                needsFakeBold = (info.weight != baseWeight) && ((info.weight - typeface.FontWeight) > KezaViewConstants.FakeBoldThreshold);
                // Only an upright face needs faked italic; an oblique face is accepted as italic.
                needsFakeItalic = (typeface.FontSlant == SKFontStyleSlant.Upright) && (info.fontStyleSlant != SKFontStyleSlant.Upright);
                // A missing family triggers a full download, except for sample-font previews,
                // which fetch their own lighter file.
                if (isSubstituteFont && !info.useSampleFont && info.fontFamily != null)
                {
                    // the typeface doesn't exist, so let's start a download.
                    TypefaceStorage.RequestPrimaryFontFamily(info.fontFamily);
                }
                CachedTypeface cachedTypeface = new CachedTypeface();
                cachedTypeface.isSubstituteFont = isSubstituteFont;
                cachedTypeface.needsFakeBold = needsFakeBold;
                cachedTypeface.needsFakeItalic = needsFakeItalic;
                cachedTypeface.typeface = typeface;
                typefaceCache[info] = cachedTypeface;
                return typeface;
            }
        }
    }
}
