using WelreLio.Sys;

namespace Keza.View
{
    public static class KezaViewConstants
    {
        public static readonly int MarginLeft = 40;
        public static readonly int MarginRight = 40;
        public static readonly int MarginTop = 30;
        public static readonly int MarginBottom = 30;

        public static readonly int NormalLineHeight = 15;
        public static readonly int NormalLineWeight = 400;
        public static readonly int HeadingLineWeight = 800;
        /// <summary>
        /// With NormalLineWeight 400 this makes bold 700; HeadingLineWeight 800 is already above
        /// that.
        /// </summary>
        public static readonly int BoldWeightDelta = 300; // Value in TypefaceWeight class meaning <Bold> is usually TypefaceWeight = <Regular> + BoldWeightDelta.
        public static readonly int FakeBoldThreshold = 200;
        public static readonly float HeadingScaleFactor = 0.5f; // Headings will be this much larger than the text height
        public static readonly float CodeHeightModifier = 0.8f;
        public static readonly float SystemHeightModifier = 1f; 
        public static readonly float MinViewableContentHeightRatio = .5f;
        public static readonly float CursorWidth = 1f;
        public static readonly float ResizingStrokeWidth = .5f;

        public static readonly float MarkedTextUnderlineWidth = 2f;
        public static readonly float MarkedTextUnderlineOffset = -1f;

        public static readonly float ExtraHeightToCalculateTextDisplay = 40;

        public static readonly float HeadingLineBottomOffset = .35f; //% of width
        public static readonly float HeadingLineTopOffset = .35f; //% of width below bottom of preceding text
        public static readonly float HeadingLineWidth = 0.025f;
        public static readonly float HeadingPaddingTop = 0.5f; //line height
        public static readonly float HeadingPaddingBottom = 0.5f;
        public static readonly float CapHeightFactor = 0.725f; // Helvetica is 718, Arial is 716 and Arial Unicode is 728, top of L to baseline
        public static readonly float SubSuperscriptHeightModifier = 0.85f; //% of normal

        public static readonly int PointerScrollSpeed = 25;

        public static readonly int WaitBeforeBlinkingCursor = 500; // Wait 500ms after the most recent visible cursor change before beginning to blink the cursor
        public static readonly int BlinkCycleLength = 1000; // In ms, the full cycle of cursor blinking
        /// <summary>
        /// Derived from BlinkCycleLength, so with a 1000 ms cycle the cursor is hidden for 500 ms
        /// and shown for 500 ms; changing the cycle keeps that half-and-half split.
        /// </summary>
        public static readonly int HideCursorLength = BlinkCycleLength/2; // In ms, the time during <BlinkCycleLength> for which the cursor is hidden

        /// <summary>
        /// These fields are static but not readonly, so any code can change them at run time and
        /// every later draw picks up the new value.
        /// </summary>
        public static float UnderlineDistance = .15f; // As factor of line height, the distance regular underlines appear below the text
        public static float UnderlineWidth = .05f;
        /// <summary>
        /// Negative so the strike line sits above the baseline, while the positive underline
        /// distance places underlines below it.
        /// </summary>
        public static float StrikeDistance = -.35f;
        public static float StrikeWidth = .05f;
        public static float MisspellingDistance = .25f;
        public static float MisspellingWidth = .1f;
        public static float HRuleLineOffset = 0.4f; // line height
        public static float HRuleLineWidth = 0.05f;
        public static float ImagePlaceholderStrokeWidth = .5f;
        public static float ImageSelectionStrokeWidth = 8;
        public static float VideoOverlayStrokeWidth = .5f;
        public static float ShapeStrokeWidth = 4f;
        public static float CheckStrokeWidth = 8f;
        public static float AttributeStrokeWidth = 8f;
        /// <summary>
        /// Negative skew leans glyph tops to the right when it is applied as a horizontal skew.
        /// </summary>
        public static float FakeItalicSkew = -.2f; // Value used to simulate italic when we can't find a real italic, often improves English characters and makes Chinese ugly

        public static readonly int MaxCanvasHeight = 250;
        public static readonly int VerticalOverdrawLimit = 250;

        public static readonly int ExtraHeightToInvalidateForDocumentWideChanges = 10000;

        public static readonly int CursorHighlightTime = 500; // The cursor highlight fades away over <CursorHighlightTime> milliseconds
        public static readonly int LineHighlightTime = 1250; // The cursor highlight fades away over <LineHighlightTime> milliseconds
        /// <summary>
        /// Integer division: 1000 / 15 gives 66 ms between redraws, roughly 15 frames per second,
        /// not 66.67.
        /// </summary>
        public static readonly int LineHighlightRedraw = 1000 / 15; //Redraw every 1/framerate;
        public static readonly int MaxCursorHighlightExtraWidth = 30;  // Maximum width the cursor highlight grows to
        public static readonly int MaxCursorHighlightExtraHeight = 70; // Maximum height the cursor highlight grows to
        public static readonly int MaxCursorHeight = 50;

        /// <summary>
        /// Measured in milliseconds, unlike the following MinCursorDistance values, which the names
        /// suggest are distances.
        /// </summary>
        public static readonly int MinCursorDistanceToSkipAnimation = 1200; // if no animation has occurred in this many milliseconds, don't animate cursor (provides responsive feel when you return to screen)
        public static readonly int MinCursorDistanceForLongAnimation = 250;
        public static readonly int MinCursorDistanceForMediumAnimation = 30;
        public static readonly int MinCursorDistanceToShowTrail = 50;
        /// <summary>
        /// Short, medium and long durations pair with the medium and long distance thresholds
        /// above; keep them in increasing order.
        /// </summary>
        public static readonly int AniCursorTimeShort = 51;
        public static readonly int AniCursorTimeMedium = 119;
        public static readonly int AniCursorTimeLong = 153;
        public static readonly int FadeInDelayFirstColumn = 500; // (ms) Wait before I start to fade in first column (since we're not animating it to get the fade in effect).
        public static readonly int FadeInDelay = 1; // (ms) Space between when first column starts to fade in and second (and subsequent) columns start to fade in 
        public static readonly int FadeOutDelay = 1; // (ms)
        public static readonly int FadeTime = 350; // (ms) Time for each column to do the fade operation
        public static readonly int NewColumnSlideOverTime = 350; // The time for a column to slide into place
        public static readonly int CenterSlideOverTime = 200; // The time for a column to slide into place
        public static readonly int SlideOverDelay = 1; // The time each column is sequentially delayed from the first

        public static readonly int WaitBeforeResizeTest = 50; // Ms to wait after resize before performing a resize test

        /// <summary>
        /// Pixel thresholds; the section above the visible one uses the lower 1000 limit.
        /// </summary>
        public static readonly int VisibleSectionMinHeightToRecalculateOnResize = 2500; // If the visible section requires "recalculation" on resize, only use this technique when there's more than 2500 pixels of visible height
        public static readonly int AboveVisibleSectionMinHeightToRecalculateOnResize = 1000; // ...if the visible section doesn't require on resize and the section above the visible section requires recalculation on resize, only use this technique when there's more than 1000 pixels of above visible height.  (consider top of visible section recalculation what we are animating, and so we want it to look good)

        public static readonly int EdgeWidth = 5; // The amount of width on the left and right side of the viewing area that is used for automatic scrolling when dragging

        public static readonly int MinimumWidthForWordWrapping = 50; // Lines won't wrap if viewport is less than this wide, since wrapping would create too big of dependence on word breaking rules packages otherwise

        public static readonly float TabSize = 2;// Spaces are rendered this width
        public static readonly float SymbolSize = 0.8f; // the height and width of the symbol available for organizations
        /// <summary>
        /// Four spaces here, while TabSize is a separate width factor; the two are not derived from
        /// each other.
        /// </summary>
        public static readonly string SpacesForTabs = "    ";// Use these spaces, instead of an actual tab
        public static readonly float BlockquoteIndentSize = 2.0f; // The size of the blockquote indent
        public static readonly float BulletOrderedFirstLineIndentSize = 0.9f; // Reserve this much space for the bullet when it is ordered;
        public static readonly float BulletOrderedOtherLineIndentSize = 2.0f; // Reserve this much space for the bullet when it is ordered;
        public static readonly float BulletFirstLineIndentSize = 0.9f; // Reserve this much space for the bullet;
        public static readonly float BulletOtherLineIndentSize = 2.0f; // Reserve this much space for the bullet;
        public static readonly float BackgroundStrokeWidth = .5f;
        public static readonly float ColorDotWidth = .5f;
        public static readonly float LinkIconWidth = 1f;
        public static readonly float HeadingMarkerWidth = 1f;
        public static readonly float BackgroundAreaRectWidthInflate = 2f;
        public static readonly float BackgroundAreaRectHeightInflate = 0f;
        public static readonly int MaxPagesToOutput = 5000;
        /// <summary>
        /// Like the other outline padding factors, multiply by cap height to get pixels.
        /// </summary>
        public static readonly float OutlinedTextLeftRightPadding = .18f;//Relative to cap height
        public static readonly float OutlinedTextTopBottomPadding = 0f;
        public static readonly float OutlinedTextBottomPadding = .25f;
        public static readonly float OutlinedTextRoundRadius = .1f;

        /// <summary>
        /// On the 0–255 byte alpha scale, 96 is about 38% opacity.
        /// </summary>
        public static readonly byte PlaceholderTextAlpha = 96;

        /// <summary>
        /// Positive moves subscripts down and negative moves superscripts up, in line-height
        /// factors.
        /// </summary>
        public static readonly float SubscriptYAdjust = .25f;
        public static readonly float SuperscriptYAdjust = -.35f;

        public static readonly float TableCellPadding = 4;
        public static readonly float MinTableCellWidth = 40;

        public static readonly int LineEndingSpace = 8;
        public static readonly int LineEndingNewline = 14;

        public static readonly float CursorDistanceBelowBaseline = 0.2f;
        public static readonly float CursorHeightFactor = 1.25f;
        public static readonly float SymbolVerticalPlacement = 0.7f;

        /// <summary>
        /// Metadata key string; the readers of this key must use the same text.
        /// </summary>
        public static readonly string IsPdfOutputMetadata = "IsPdfOutput";
    }
}
