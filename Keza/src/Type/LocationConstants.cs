/*
 * Holds fixed file names for font data. FontSelectionHelper appends the five name-list names to
 * the font download base to fetch sorted family lists, and TypefaceStorage appends the sample name
 * after a family's safe-name folder.
 */
using System;

namespace Keza.Type
{
    public class LocationConstants
    {
        public const string LicenseFileName = "LICENSE.txt";
        public const string DescriptionFileName = "DESCRIPTION.en_us.html";
        public const string MetaFileName = "METADATA.pb";
        public const string NamesFileName = "_names.txt";
        public const string NamesByPopularityFileName = "_names_popularity.txt";
        public const string NamesByTrendingFileName = "_names_trending.txt";
        public const string NamesByDateFileName = "_names_date.txt";
        public const string NamesByStylesFileName = "_names_styles.txt";
        public const string SampleFontFilename = "sample.ttf";
    }
}
