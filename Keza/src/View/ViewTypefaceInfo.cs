/*
 * Holds the font family, weight, italic flag and size for each paragraph type, with per-type
 * overrides in dictionaries and fallbacks when a type has no entry. ApplyTheme fills the defaults
 * and overrides from a theme, resolving each family list to the first available family. The
 * getters check the overrides first and fall back to the defaults. ViewInfoCacheManager serializes
 * instances to JSON as part of its cache key, which is why the private dictionaries carry
 * JsonProperty.
 */
using System.Collections.Generic;
using Keza.Model;
using SkiaSharp;
using Keza.Type;
using Newtonsoft.Json;

namespace Keza.View
{
    public class ViewTypefaceInfo
    {
        public string DefaultFontFamily;
        /// <summary>
        /// Weight lookups fall back to DefaultFontWeight, which ApplyTheme sets; DefaultWeight is
        /// set by the constructor and copied.
        /// </summary>
        public int DefaultFontWeight = KezaViewConstants.NormalLineWeight;
        public readonly int DefaultWeight;

        [JsonProperty]
        private Dictionary<ParagraphType, string> FontFamilyDict = new Dictionary<ParagraphType, string>();
        [JsonProperty]
        private Dictionary<ParagraphType, int> FontWeightDict = new Dictionary<ParagraphType, int>();
        [JsonProperty]
        private Dictionary<ParagraphType, bool> FontItalicDict = new Dictionary<ParagraphType, bool>();
        [JsonProperty]
        private Dictionary<ParagraphType, float> SizeDict = new Dictionary<ParagraphType, float>();

        public ViewTypefaceInfo(string defaultFontFamily, int defaultWeight)
        {
            this.DefaultFontFamily = defaultFontFamily;
            this.DefaultWeight = defaultWeight;
        }

        /// <summary>
        /// Builds new dictionaries, so changing overrides on the copy leaves the source unchanged.
        /// </summary>
        public ViewTypefaceInfo(ViewTypefaceInfo source)
        {
            DefaultFontFamily = source.DefaultFontFamily;
            DefaultFontWeight = source.DefaultFontWeight;
            DefaultWeight = source.DefaultWeight;

            FontFamilyDict = new Dictionary<ParagraphType, string>(source.FontFamilyDict);
            FontWeightDict = new Dictionary<ParagraphType, int>(source.FontWeightDict);
            FontItalicDict = new Dictionary<ParagraphType, bool>(source.FontItalicDict);
            SizeDict = new Dictionary<ParagraphType, float>(source.SizeDict);
        }

        internal void SetFontFamily(ParagraphType paragraphType, string fontFamily)
        {
            FontFamilyDict[paragraphType] = fontFamily;
        }

        internal void SetFontWeight(ParagraphType paragraphType, int weight)
        {
            FontWeightDict[paragraphType] = weight;
        }

        internal void SetFontItalic(ParagraphType paragraphType, bool italic)
        {
            FontItalicDict[paragraphType] = italic;
        }

        internal string GetFontFamily(ParagraphType paragraphType)
        {
            if (FontFamilyDict.ContainsKey(paragraphType))
            {
                return FontFamilyDict[paragraphType];
            }
            return DefaultFontFamily;
        }

        /// <summary>
        /// Used only when no weight override exists: headings 1 to 6 get the heading weight, and
        /// every other type gets DefaultFontWeight.
        /// </summary>
        internal int GetDefaultFontWeight(ParagraphType paragraphType)
        {
            switch (paragraphType)
            {
                case ParagraphType.Heading1:
                case ParagraphType.Heading2:
                case ParagraphType.Heading3:
                case ParagraphType.Heading4:
                case ParagraphType.Heading5:
                case ParagraphType.Heading6:
                    return KezaViewConstants.HeadingLineWeight;
            }
            return DefaultFontWeight;
        }

        internal int GetFontWeight(ParagraphType paragraphType)
        {
            if (FontWeightDict.ContainsKey(paragraphType))
            {
                return FontWeightDict[paragraphType];
            }
            return GetDefaultFontWeight(paragraphType);
        }

        internal bool GetFontItalic(ParagraphType paragraphType)
        {
            // A type with no entry is not italic.
            return FontItalicDict.ContainsKey(paragraphType) && FontItalicDict[paragraphType];
        }

        /// <summary>
        /// An override size is scaled by zoom as a percentage, so 16 at zoom 150 gives 24. Without
        /// one, the normal height is scaled by zoom. Heading level comes from the enum distance to
        /// Heading1, so Heading1 to Heading6 must be consecutive values. Levels 1 to 3 are
        /// multiplied by (4 - level) times HeadingScaleFactor plus one; with a factor of 0.5,
        /// Heading1 is 2.5 times normal and Heading3 is 1.5 times.
        /// </summary>
        internal float GetFontSize(ParagraphType paragraphType, int zoomLevel)
        {
            if (SizeDict.ContainsKey(paragraphType))
            {
                return SizeDict[paragraphType] * zoomLevel / 100f;
            }
            float height = KezaViewConstants.NormalLineHeight * zoomLevel / 100;
            switch (paragraphType)
            {
                case ParagraphType.Heading1:
                case ParagraphType.Heading2:
                case ParagraphType.Heading3:
                case ParagraphType.Heading4:
                case ParagraphType.Heading5:
                case ParagraphType.Heading6:
                    int heading = ((int)paragraphType - (int)ParagraphType.Heading1) + 1;
                    if (heading < 4)
                    {
                        height *= (4 - heading) * KezaViewConstants.HeadingScaleFactor + 1;
                    }
                    break;
                case ParagraphType.Code:
                    height *= KezaViewConstants.CodeHeightModifier;
                    break;
            }                
            return height;
        }

        /// <summary>
        /// Replaces the defaults and sets overrides for every paragraph type the theme lists.
        /// Overrides for types the theme does not list are kept, and sizes are not touched.
        /// </summary>
        internal void ApplyTheme(Theme theme)
        {
            DefaultFontFamily = TypefaceManager.Instance.FindFirstAvailableFontFamily(theme.DefaultFontFamilies, true);
            DefaultFontWeight = theme.DefaultFontWeight;

            foreach (var paragraphType in theme.FontFamiliesDict.Keys)
            {
                var fontFamilies = theme.FontFamiliesDict[paragraphType];
                SetFontFamily(paragraphType, TypefaceManager.Instance.FindFirstAvailableFontFamily(fontFamilies, true));
            }
            foreach (var paragraphType in theme.FontWeightDict.Keys)
            {
                var fontWeight = theme.FontWeightDict[paragraphType];
                SetFontWeight(paragraphType, fontWeight);
            }
            foreach (var paragraphType in theme.FontItalicDict.Keys)
            {
                var fontItalic = theme.FontItalicDict[paragraphType];
                SetFontItalic(paragraphType, fontItalic);
            }
        }
    }
}
