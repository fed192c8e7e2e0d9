using SkiaSharp;
using System.Net.Http;
using System.Runtime;
using WelreLio.Sys.Logging;
using Keza.Model;

namespace Keza
{
    /// <summary>
    /// Static, process-wide settings read directly by the editor; changing a field affects every
    /// open document from the next read onward.
    /// </summary>
    public static class KezaPreferences
    {
        /// <summary>
        /// See Google zip format here https://github.com/google/fonts/wiki/AllFontsAreFree#all-fonts-are-free
        /// Fonts are requested like… “OpenSans,Ubuntu” which means use “Ubuntu” but fallback to “OpenSans”.
        /// The system still always falls back to the default Keza font (currently FontAwesome) so the worst case shows the “error Glyph” for Embedded fonts or the Droid Sans Fallback Font for System fonts.
        /// For this to work, we name the Font Style (don’t rely on ttf Font Flags)
        /// The pdf library requires ttc fonts (not ttf)
        /// To do this compile the Keza.Console available in the Keza.Extensions repo for PdfFontCreator or FontCreator
        /// </summary>
        public static string FontDownloadBase = "https://fonts.example/GoogleFontZips/";

        /// <summary>
        /// Width of the text column in view units.
        /// </summary>
        public static int ColumnWidth = 600;
        public static bool AnimateCursorMovement = true;
        public static bool AnimateCursorDuringTyping = true;
        public static bool ShowCursorTrail = true;
        public static bool DisablePointerSelectModes = false; // Desktop only
        public static bool MoveRightByWordIncludesSpace = true;
        public static bool HighlightLinesOnHover = true;
        public static bool JoinAdjacentLinesIntoParagraph = false;
        public static bool UseShortenedFormatTags = false;
        public static bool AllowCursorLeftOfTabs = true;
        /// <summary>
        /// This is for formatted /marked/ displays, not for Step 2: Type (which is always plain text)
        /// </summary>
        public static bool ShowMarkedTextWithUnderline = false;
        public static bool SaveWithCRLFLineEndings = true;
        public static bool SavePastedHtmlImagesLocally = true;
        public static bool RemoveDoubleNewlinesWhenPastingFromWord = true;
        public static Justification DefaultJustification = Justification.Left;
        public static Justification DefaultImageJustification = Justification.Center;
        public static string DefaultImageFolderName = "Images";
        public static string FontFolderPath = "Fonts";
        public static string TempFolderPath = "Temp";
        /// <summary>
        /// Keep this format and PastedImageSaveFormatExtension in step, since the extension is not
        /// derived from the format.
        /// </summary>
        public static SKEncodedImageFormat PastedImageSaveFormat = SKEncodedImageFormat.Webp;
        public static string PastedImageSaveFormatExtension = "webp";
        /// <summary>
        /// Passed to SKImage.Encode as the encoder quality, on a 0 to 100 scale.
        /// </summary>
        public static int PastedImageSaveQuality = 100;
        public static bool ScaleImagesToFitInsideSquare = false;
        public static bool SearchTags = false;
        public static bool HideTagsWhenNotFocussed = false;
        public static bool MoveCursorOnRightClick = false;
        public static bool ShouldUseLargeTouchTargets = false; // defaults to false, set by app based on OS platform, assume true for iOS (only one supporting iPad)
        public static SelectionDragHandlesStyle SelectionDragHandles = SelectionDragHandlesStyle.None;
        public static int PdfRasterDpi = 300;
        /// <summary>
        /// Page size in points at 72 per inch, so 612 by 792 is 8.5 by 11 inches.
        /// </summary>
        public static int PrintPageWidth = 612;
        public static int PrintPageHeight = 792;
        public static bool EnableWidowAndOrphanProtection = true;
        public static bool EnableOrphanHeaderProtection = true;
        /// <summary>
        /// Margins are in the same points as the page size; 60 on each side leaves a 492 point wide
        /// text area on a 612 point page.
        /// </summary>
        public static int PrintMarginLeft = 60;
        public static int PrintMarginRight = 60;
        public static int PrintMarginTop = 60;
        public static int PrintMarginBottom = 60;
        /// <summary>
        /// Multiplier applied to emoji height.
        /// </summary>
        public static float EmojiHeightModifier = 1.6f;
        /// <summary>
        /// *** Read Only
        /// Used to assign a default for the LineSpacing Preference
        /// Keep this constant so we remember the default when switching between documents
        /// </summary>
        public static readonly float DefaultLineSpacing = 1.2f;
        public static bool ReplaceURLWithTitle = true;
        public static bool BlinkCursor = true;
    }
}
