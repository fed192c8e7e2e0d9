/*
 * Holds the editor's colors and picks between a light and a dark set from the brightness of the
 * page color. A few core colors are set directly; CalculateColorsFromCoreColors derives the
 * heading, link, code, table, rule and placeholder colors from them, while the properties at the
 * end switch between the L_ and D_ fields on every read. The extension helpers measure brightness,
 * blend colors and pack colors into an int with red in the top byte.
 */
using System;

using SkiaSharp;

namespace Keza.View
{
    public static class SKColorExtensions
    {
        /// <summary>
        /// Weighted luma with Rec. 709 coefficients; alpha is ignored. Pure green (0,255,0) gives
        /// 182.376, rounded to 182.
        /// </summary>
        public static byte Brightness(this SKColor color)
        {
            return (byte)Math.Round(color.Red * 0.2126 + color.Green * 0.7152 + color.Blue * 0.0722);
        }

        /// <summary>
        /// Linear mix per channel including alpha, where 0 returns color and 1 returns otherColor;
        /// adding 0.5 before the truncating cast rounds halves up, e.g. black and white at 0.5 give
        /// 127.5 + 0.5, so 128.
        /// </summary>
        public static SKColor BlendWith(this SKColor color, SKColor otherColor, double otherColorAmount)
        {
            return new SKColor((byte)(color.Red * (1 - otherColorAmount) + otherColor.Red * otherColorAmount + 0.5),
                (byte)(color.Green * (1 - otherColorAmount) + otherColor.Green * otherColorAmount + 0.5),
                (byte)(color.Blue * (1 - otherColorAmount) + otherColor.Blue * otherColorAmount + 0.5), (byte)(color.Alpha * (1 - otherColorAmount) + otherColor.Alpha * otherColorAmount + 0.5));
        }

        /// <summary>
        /// Inverse of ToRGBAInt: 0x11223344 gives red 0x11, green 0x22, blue 0x33, alpha 0x44. The
        /// masks are unsigned, so the arithmetic runs on long and a negative input still yields its
        /// top byte as red.
        /// </summary>
        public static SKColor FromRGBAInt(int rgbaInt)
        {
            var red = (byte)((rgbaInt & 0xff000000) >> 24);
            var green = (byte)((rgbaInt & 0x00ff0000) >> 16);
            var blue = (byte)((rgbaInt & 0x0000ff00) >> 8);
            var alpha = (byte)(rgbaInt & 0x000000ff);

            return new SKColor(red, green, blue, alpha);
        }

        public static int ToRGBAInt(this SKColor color)
        {
            // A red of 128 or more sets the sign bit, so the result is negative; FromRGBAInt reads
            // it back unchanged.
            return (color.Red << 24) + (color.Green << 16) + (color.Blue << 8) + color.Alpha;
        }
    }


    public class KezaColors
    {
        /// <summary>
        /// Fixed opaque black, independent of the page and of the dark or light choice.
        /// </summary>
        public readonly SKColor EmojiText = new SKColor(0, 0, 0, 255);

        // CORE COLORS
        private SKColor page = new SKColor(255, 255, 255);
        public SKColor Page { get => page;
            set
            {
                // The page is forced opaque, and the dark flag follows it: brightness below 128
                // selects the dark set. Derived fields are not recomputed here, so call
                // CalculateColorsFromCoreColors after changing it.
                page = value.WithAlpha(255);
                isDarkBackground = page.Brightness() < 128;
            }
        }

        /// <summary>
        /// Starts false, which matches the white page field, since the field initializer bypasses
        /// the setter.
        /// </summary>
        private bool isDarkBackground;

        // With regards to Page
        public SKColor NormalText = new SKColor(0, 0, 0, 195);

        // ------
        // Light
        // ------

        private readonly SKColor L_Cursor = new SKColor(17, 100, 149);
        private readonly SKColor L_Cursor2 = new SKColor(17, 100, 149, 128);
        private readonly SKColor L_CursorHighlight = new SKColor(17, 100, 149, 64);
        private readonly SKColor L_LineHighlight = new SKColor(149, 149, 149, 32);
        private readonly SKColor L_Selection = new SKColor(17, 100, 149, 64);
        private readonly SKColor L_SelectionNotFocussed = new SKColor(17, 100, 149, 48);

        private readonly SKColor L_AnalogCursor = new SKColor(17, 100, 149, 128);
        private readonly SKColor L_Newline = new SKColor(255, 255, 255, 192);

        private readonly SKColor L_MarkedText = new SKColor(149, 100, 17, 64);
        private readonly SKColor L_MarkedTextUnderline = new SKColor(0, 0, 0);

        private readonly SKColor L_SearchResultHighlight = new SKColor(255, 255, 0, 128);

        public SKColor LinkTextText = new SKColor(17, 100, 149);
        // ------

        // ------
        // Dark
        // ------

        private readonly SKColor D_Cursor = new SKColor(81, 190, 255);
        private readonly SKColor D_Cursor2 = new SKColor(81, 190, 255, 128);
        private readonly SKColor D_CursorHighlight = new SKColor(81, 190, 255, 128);
        private readonly SKColor D_LineHighlight = new SKColor(81, 81, 81, 64);
        private readonly SKColor D_Selection = new SKColor(81, 190, 255, 128);
        private readonly SKColor D_SelectionNotFocussed = new SKColor(81, 190, 255, 96);

        private readonly SKColor D_AnalogCursor = new SKColor(81, 190, 255, 196);
        private readonly SKColor D_Newline = new SKColor(0, 0, 0, 192);

        private readonly SKColor D_MarkedText = new SKColor(255, 171, 29, 128);
        private readonly SKColor D_MarkedTextUnderline = new SKColor(255, 255, 255);

        private readonly SKColor D_SearchResultHighlight = new SKColor(255, 255, 0, 128);
        // ------

        public SKColor Desktop = new SKColor(200, 200, 200);

        public SKColor PaperEdge = new SKColor(153, 153, 153);

        public SKColor Misspelling = new SKColor(236, 77, 61);

        // With regards to Page
        public SKColor HeadingText;
        public SKColor HeadingLine;

        public SKColor LinkIcon;
        public SKColor LinkText;

        public SKColor SystemText;

        public SKColor CodeText;
        public SKColor CodeTextBackground;
        public SKColor CodeTextBackgroundOutline;

        public SKColor TableCellHeaderText;
        public SKColor TableCellHeader;
        public SKColor TableCellHeaderOutline;
        public SKColor TableCellEven;
        public SKColor TableCellOdd;
        public SKColor TableCellOutline;
        public SKColor Border = new SKColor(164, 164, 164);
        public SKColor HRuleLine;
        public SKColor ImagePlaceholder;
        public SKColor Resizing = new SKColor(255, 255, 255);
        public SKColor ResizingAlt = new SKColor(0, 0, 0);

        /// <summary>
        /// Selection handles take the cursor color, so they switch with the light or dark set.
        /// </summary>
        public SKColor SelectionHandleStroke => Cursor;

        public SKColor SelectionHandleFill => Cursor;

        public SKColor ResizeHandleStroke = new SKColor(0, 0, 0, 128);

        public SKColor ResizeHandleFill = new SKColor(255, 255, 255, 128);

        public SKColor VideoOverlayFill = new SKColor(255, 255, 255, 192);
        public SKColor VideoOverlayStroke = new SKColor(0, 0, 0, 192);

        public KezaColors()
        {
            CalculateColorsFromCoreColors();
        }

        // No changes necessary for ^
        // -------
        // COLORS CALCULATED FROM ALL THE ABOVE
        // -------
        // Recalc after a change to CORE COLORS with:
        public void CalculateColorsFromCoreColors()
        {
            HeadingText = NormalText.WithAlpha(255);
            HeadingLine = NormalText.WithAlpha(128);

            LinkIcon = NormalText.WithAlpha(128);
            LinkText = LinkTextText.WithAlpha(128);

            SystemText = NormalText.WithAlpha(96);

            CodeText = NormalText.WithAlpha(255);
            CodeTextBackground = NormalText.BlendWith(Page, 0.5).WithAlpha(32);
            CodeTextBackgroundOutline = NormalText.BlendWith(Page, 0.5).WithAlpha(196);

            // Uses the page color as text, drawn on the header fill blended from the text color.
            TableCellHeaderText = Page.WithAlpha(255);
            TableCellHeader = NormalText.BlendWith(Page, 0.4).WithAlpha(128);
            TableCellHeaderOutline = NormalText.BlendWith(Page, 0.4).WithAlpha(255);
            TableCellEven = Page.BlendWith(NormalText, 0.25).WithAlpha(32);
            TableCellOdd = Page.WithAlpha(255).WithAlpha(32);
            TableCellOutline = NormalText.BlendWith(Page, 0.5).WithAlpha(255);

            HRuleLine = NormalText.WithAlpha(128);

            ImagePlaceholder = NormalText.WithAlpha(190);
        }

        // No changes necessary for ^ and below COLORS CALCULATED FROM ALL THE ABOVE

        public SKColor TextBackground = new SKColor(255, 255, 255, 0);
        public SKColor TextBackgroundOutline = new SKColor(255, 255, 255, 0);
        public SKColor CurrentLineBackground = new SKColor(240, 240, 240, 0);

        /// <summary>
        /// These are evaluated on every read, so a new Page switches them at once without a
        /// recalculation, unlike the derived fields above.
        /// </summary>
        public SKColor Selection => isDarkBackground ? D_Selection : L_Selection;

        public SKColor Newline => isDarkBackground ? D_Newline : L_Newline;

        public SKColor SelectionNotFocussed => isDarkBackground ? D_SelectionNotFocussed : L_SelectionNotFocussed;

        public SKColor MarkedText => isDarkBackground ? D_MarkedText : L_MarkedText;

        public SKColor MarkedTextUnderline => isDarkBackground ? D_MarkedTextUnderline : L_MarkedTextUnderline;

        public SKColor SearchResultHighlight => isDarkBackground ? D_SearchResultHighlight : L_SearchResultHighlight;

        public SKColor Cursor => isDarkBackground ? D_Cursor : L_Cursor;

        public SKColor Cursor2 => isDarkBackground ? D_Cursor2 : L_Cursor2;

        public SKColor CursorHighlight => isDarkBackground ? D_CursorHighlight : L_CursorHighlight;

        public SKColor LineHighlight => isDarkBackground ? D_LineHighlight : L_LineHighlight;

        public SKColor AnalogCursor => isDarkBackground ? D_AnalogCursor : L_AnalogCursor;
    }
}
