/*
 * Lays out, draws and edits one view of a Document with SkiaSharp. Each logical line is split into
 * rows of TextSequences by GetTextLineGroups, GetTextLines and LineBreak, with widths and heights
 * kept in a ViewInfoCache obtained from ViewInfoCacheManager. LayoutLines places the rows under a
 * dirty rect, and Draw paints the page, highlights, text, cursor and overlays in layers. Input
 * becomes cursor moves inside BeginPossibleCursorChange/EndPossibleCursorChange brackets, which
 * compare a saved CursorState to start the cursor glide, repaint what changed and notify the
 * organizer. Edits are wrapped in StartGroupingActions/StopGroupingActions, and the timers and
 * spellcheck action registered in Init run until Dispose removes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using WelreLio.SkiaCommon;
using Keza.Core;
using Keza.Model;
using SkiaSharp;
using Svg.Skia;
using Keza.Type;
using System.Threading.Tasks;

namespace Keza.View
{
    /// <summary>
    /// Built with a document and an organizer; Init must follow to start the timers and
    /// spellchecking. Dispose removes those registrations and the constructor's document event
    /// handlers, and releases the ViewInfoCache back to ViewInfoCacheManager.
    /// </summary>
    public class KezaSheet : IKezaSheet, IDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger("Keza.View.KezaSheet");

        /// <summary>
        /// Held only while HighlightSearchResults replaces one logical line's entry in
        /// searchResults.
        /// </summary>
        private readonly object searchResultsLock = new object();
        /// <summary>
        /// Search hits keyed by logical line number. Each tuple holds the first and the last offset
        /// of a hit, both inclusive, so drawing and selection add one to Item2 to get an exclusive
        /// end. A line with no hits has no key at all, and SearchResultCount sums the lengths of
        /// every stored list.
        /// </summary>
        private readonly Dictionary<int, List<Tuple<int, int>>> searchResults = new Dictionary<int, List<Tuple<int, int>>>();
        private readonly SpellChecker spellChecker;
        /// <summary>
        /// Only the master sheet resets the ViewInfoCache on document-wide changes and records or
        /// restores a scroll reference point when the font, typeface or system-text settings
        /// change; other sheets skip both steps.
        /// </summary>
        private readonly bool isMaster;
        private bool SearchCaseSensitive = true;
        /// <summary>
        /// Records whether the current hits were found in text that included tags.
        /// ReplaceSelectedSearchResult keeps the tags inside a replaced range only when this is
        /// false.
        /// </summary>
        private bool wasSearchDoneWithSearchTags = false;
        private string SearchRxString;
        /// <summary>
        /// Pattern for the active search. It is null whenever the target string is null or empty,
        /// and IsSearchActive is nothing more than this field being non-null.
        /// </summary>
        private Regex SearchRx;
        private bool SearchTags = false;
        private bool SearchWholeWordsOnly = false;
        private const bool CalculateWidthsUsingFixedWidths = false;

        /// <summary>
        /// Each command sits in at most one of these four arrays. Leftward and upward commands
        /// start from CursorInfo.Left and aim at idealCursorXLeft; all other commands start from
        /// CursorInfo.Right. Leftward and rightward membership also picks the direction preference
        /// used when the new position is validated.
        /// </summary>
        private static readonly MoveCursorCommand[] leftwardMoveCursorCommands = new MoveCursorCommand[] { MoveCursorCommand.LeftCharacter, MoveCursorCommand.LeftWord, MoveCursorCommand.StartOfDocument, MoveCursorCommand.StartOfLine, MoveCursorCommand.PreviousTableCell };
        private static readonly MoveCursorCommand[] rightwardMoveCursorCommands = new MoveCursorCommand[] { MoveCursorCommand.RightCharacter, MoveCursorCommand.RightWord, MoveCursorCommand.EndOfDocument, MoveCursorCommand.EndOfLine, MoveCursorCommand.NextTableCell };
        private static readonly MoveCursorCommand[] upwardMoveCursorCommands = new MoveCursorCommand[] { MoveCursorCommand.UpLine, MoveCursorCommand.UpParagraph, MoveCursorCommand.UpPage };
        private static readonly MoveCursorCommand[] downwardMoveCursorCommands = new MoveCursorCommand[] { MoveCursorCommand.DownLine, MoveCursorCommand.DownParagraph, MoveCursorCommand.DownPage };
        /// <summary>
        /// State of an image resize drag begun on a ResizeHandle. Its Rect is the preview drawn in
        /// Draw; OnPointerUp writes the new width into the image markdown and clears it, and any
        /// other press clears it without applying.
        /// </summary>
        private ResizingState resizingState = new ResizingState();
        private SheetGeometry sheetGeometry;
        /// <summary>
        /// Handle picked up in OnPointerDown. While it is set, pointer moves reshape the selection
        /// through the organizer instead of placing the cursor; OnPointerUp clears it.
        /// </summary>
        private SelectionHandle selectionHandleBeingDragged;
        /// <summary>
        /// Where the animated cursor is drawn right now. OnFastAnimationTimer eases it from
        /// srcAniCursorRect toward destAniCursorRect; while it is empty, AnimateCursorTo snaps
        /// instead of starting a glide.
        /// </summary>
        private SKRect aniCursorRect = SKRect.Empty;
        /// <summary>
        /// Set on every tick that moved the animated cursor, so the next tick invalidates the old
        /// cursor and trail rects before new ones are computed.
        /// </summary>
        private bool aniCursorRectNeedsErasing = false;
        /// <summary>
        /// Blink phase set by OnFastAnimationTimer. CursorMoved, a running cursor highlight and a
        /// running glide all clear it so the cursor shows at once.
        /// </summary>
        private bool isCursorHidden = false;
        /// <summary>
        /// Blinking starts WaitBeforeBlinkingCursor milliseconds after this moment, or after the
        /// end of a running glide if that is later.
        /// </summary>
        private DateTime lastCursorMoveTime = DateTime.MinValue;
        /// <summary>
        /// Area covered by the fade overlay in sheet coordinates, recomputed on every fade step
        /// from the current visible rect.
        /// </summary>
        private SKRect faderRect = SKRect.Empty;
        private bool isFadeInPending;
        private bool isFadeOutPending;
        /// <summary>
        /// Start and end of the current fade; OnFastAnimationTimer interpolates hiddenAreaAlpha
        /// linearly between them.
        /// </summary>
        private DateTime hiddenAreaAlphaStartTime;
        private DateTime hiddenAreaAlphaEndTime;
        /// <summary>
        /// DateTime.MinValue means no cursor highlight was ever requested; otherwise Draw animates
        /// the highlight for CursorHighlightTime after this moment.
        /// </summary>
        private DateTime highlightCursorTime = DateTime.MinValue;
        /// <summary>
        /// Text position under the pointer at the previous move. Hover highlighting fires only when
        /// the new position's logical line differs from this one's.
        /// </summary>
        private TextPosition lastPointerTextPosition = null;
        /// <summary>
        /// Start of the hover line-highlight fade, MinValue meaning none. highlightLineRedrawTime
        /// holds the time of the last painted frame so the timer can throttle repaints, and
        /// highlightLogicalLineNumber names the line.
        /// </summary>
        private DateTime highlightLineTime = DateTime.MinValue;
        private DateTime highlightLineRedrawTime = DateTime.MinValue;
        private int highlightLogicalLineNumber;
        /// <summary>
        /// Select is the anchor that stays put when a selection is extended; Left and Right are the
        /// caret ends, which are usually equal but are set apart by double and triple clicks, image
        /// clicks and search selection. ShareCursorInfo can replace both objects with another
        /// sheet's, after which both sheets edit the same cursor.
        /// </summary>
        private CursorInfo CursorInfo = new CursorInfo();
        /// <summary>
        /// Holds the ideal X positions used by vertical movement and the flag asking the next Draw
        /// to refresh them from the current cursor rects.
        /// </summary>
        private ExtraCursorInfo ExtraCursorInfo = new ExtraCursorInfo();
        /// <summary>
        /// Middle points of the rects for Left and Right, refreshed in every Draw that shows the
        /// cursor and copied into the ideal X values when a refresh is pending.
        /// </summary>
        private SKPoint cursorPointLeft = new SKPoint(0, 0);
        private SKPoint cursorPointRight = new SKPoint(0, 0);
        private SKPaint pagePaint;
        private SKPaint noPagePaint;
        /// <summary>
        /// Every paint is created once in SetupPaints and recoloured from KezaColors by
        /// UpdatePaintColors at the start of every Draw.
        /// </summary>
        private SKPaint cursorPaint, cursorPaint2, cursorTrailPaint, analogCursorPaint, markedTextPaint,
                        markedTextUnderlinePaint, searchResultPaint, cursorHighlightPaint, lineHighlightPaint,
                        measurePaint, leftEdgePaint, rightEdgePaint, topBottomEdgePaint, desktopPaint,
                        backgroundPaint, debugPaint, debugFillPaint, selectionPaint, newlinePaint,
                        resizingRectPaint, resizingRectAltPaint;
        /// <summary>
        /// Two-stop gradient from the paper-edge colour to the desktop colour, shared by all edge
        /// shaders and rebuilt in UpdatePaintColors.
        /// </summary>
        private SKColor[] edgeGradientColors;
        /// <summary>
        /// Current view width; assigning a different value through Width rewraps the whole
        /// document.
        /// </summary>
        private int viewWidth = 0;
        /// <summary>
        /// Fading copies of the animated cursor drawn behind it. The timer replaces the list object
        /// on each tick instead of changing it in place.
        /// </summary>
        private List<SKRect> aniCursorTrailRects = new List<SKRect>();
        private float xOffset = 0;
        /// <summary>
        /// Opacity of the desktop-coloured overlay drawn last in Draw: 1 hides the page completely
        /// and 0 shows it. hiddenAreaSrcAlpha and hiddenAreaDestAlpha are the two ends of the
        /// current fade.
        /// </summary>
        private float hiddenAreaAlpha = 1.0f;
        private float hiddenAreaDestAlpha = 1.0f;
        private float hiddenAreaSrcAlpha = 1.0f;
        /// <summary>
        /// Margins start from KezaViewConstants; SetMargins changes them without any relayout.
        /// </summary>
        private int marginLeft = KezaViewConstants.MarginLeft;
        private int marginRight = KezaViewConstants.MarginRight;
        private int marginTop = KezaViewConstants.MarginTop;
        private int marginBottom = KezaViewConstants.MarginBottom;
        /// <summary>
        /// Zoom as a percentage, 100 being normal size; NormalTextSize and every size derived from
        /// it scale with it.
        /// </summary>
        private int zoomLevel = 100;
        private bool useFixedWidthFont = false;
        private bool hideSystemText = false;
        /// <summary>
        /// Holds the sequences placed by the latest LayoutLines so Draw can paint them; it is
        /// cleared at the start of every layout.
        /// </summary>
        private VisibleTextSequenceManager visibleTextSequenceManager;
        /// <summary>
        /// Clickable controls, such as resize and selection handles and per-sequence controls,
        /// created during layout and cursor changes and hit-tested on pointer events.
        /// </summary>
        private InteractionControlsManager interactionControlsManager;
        /// <summary>
        /// Collects background rectangles for paragraph runs and table cells during layout and
        /// paints them in Draw.
        /// </summary>
        private BackgroundAreaManager backgroundAreaManager;
        private Dictionary<float, float> fixedWidthToHeightLookup = new Dictionary<float, float>();
        private ViewTypefaceInfo viewTypefaceInfo;
        /// <summary>
        /// While true, CalculateWrappingAndHeight returns at once; setting it back to false runs
        /// one recalculation covering every setting changed meanwhile.
        /// </summary>
        private bool pauseCalculationOfHeightDuringChanges = false;
        /// <summary>
        /// Scroll correction summed by SetOffsetNeededAfterHeightSet and applied, then reset, by
        /// ScrollAfterResize; an empty scrollToAfterResizeRect means nothing is pending.
        /// </summary>
        private float scrollOffsetPending = 0;
        private SKRect scrollToAfterResizeRect = SKRect.Empty;
        /// <summary>
        /// When true, MeasureText stores whole-sequence widths in the cache and returns stored
        /// values on later calls.
        /// </summary>
        private bool enableWidthCache = true;

        /* Performance */
        private int widthCacheHits;
        /// <summary>
        /// Counters for the width cache; a measurement that is truncated or uses a substitute font
        /// counts as a miss.
        /// </summary>
        private int widthCacheMisses;

        /// <summary>
        /// KezaColors is read through the organizer, so KezaOrganizer is assigned before
        /// BackgroundAreaManager is built, and SetupPaints runs last because UpdatePaintColors
        /// touches both managers. ViewInfoCache starts null, so layout, drawing and invalidation do
        /// nothing until CalculateWrappingAndHeight creates a cache.
        /// </summary>
        public KezaSheet(IKezaOrganizer kezaOrganizer, IKezaWrapperView kezaWrapperView, Document document, SpellChecker spellChecker, ViewTypefaceInfo viewTypefaceInfo, bool isMaster)
        {
            this.KezaWrapperView = kezaWrapperView;
            this.KezaOrganizer = kezaOrganizer;
            this.Document = document;
            this.viewTypefaceInfo = viewTypefaceInfo;
            this.Document.OnUpdateCacheLineModified += OnTextModified;
            this.Document.OnUpdateCacheLinesRemoved += OnTextModified;
            this.Document.OnUpdateCacheLinesInserted += OnTextModified;
            this.Document.OnDocumentChanged += OnDocumentChanged;
            this.Document.OnPlaceholderUpdateNeeded += OnPlaceholderUpdateNeeded;
            this.Document.OnUpdateTextPositions += OnUpdateTextPositions;
            this.ViewInfoCache = null;
            this.spellChecker = spellChecker;
            this.isMaster = isMaster;

            sheetGeometry = new SheetGeometry(this);
            visibleTextSequenceManager = new VisibleTextSequenceManager(this);
            interactionControlsManager = new InteractionControlsManager();
            backgroundAreaManager = new BackgroundAreaManager(this.KezaColors);

            SetupPaints();
        }

        /// <summary>
        /// The placeholder only changes layout when the document actually has placeholder text;
        /// then the whole document is reflowed and repainted.
        /// </summary>
        private void OnPlaceholderUpdateNeeded(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(Document.PlaceholderText))
            {
                UpdateForDocumentWideChange();
            }
        }

        public void UpdateForDocumentWideChange()
        {
            if (isMaster)
            {
                if (this.ViewInfoCache != null)
                {
                    this.ViewInfoCache.Reset();
                }
            }

            CalculateWrappingAndHeight();
            SetNeedsDisplay(0, true, KezaViewConstants.ExtraHeightToInvalidateForDocumentWideChanges);
        }

        /// <summary>
        /// After the reflow an active search is cleared rather than rescanned, and the organizer is
        /// asked to redraw.
        /// </summary>
        private void OnDocumentChanged(object sender, EventArgs e)
        {
            UpdateForDocumentWideChange();
            if (IsSearchActive)
            {
                ClearSearch();
            }
            KezaOrganizer.SetNeedsDisplay();
        }

        /// <summary>
        /// Only the touched lines are adjusted: a modified line is rescanned, and inserted or
        /// removed lines shift the keys of the lines after them. The flag set at the end tells a
        /// surrounding cursor-change bracket that text changed, which makes CursorStateChanged skip
        /// its selective invalidation.
        /// </summary>
        private void OnTextModified(object sender, TextModifiedEventArgs e)
        {
            if (IsSearchActive)
            {
                // Update only the affected logical lines.
                if (e.textModificationType == TextModificationType.LineModified)
                {
                    HighlightSearchResults(e.lineModified);
                }
                else if (e.textModificationType == TextModificationType.LineInserted)
                {
                    ShiftSearchResults(e.lineModified, e.count);
                }
                else if (e.textModificationType == TextModificationType.LineRemoved)
                {
                    ShiftSearchResults(e.lineModified, -e.count);
                }
            }
            wasTextModifiedDuringCursorStateChange = true;
        }

        /// <summary>
        /// Only the fields change. AvailableWidth and YOffset read them on their next use, so the
        /// caller must rewrap or repaint for the new margins to show.
        /// </summary>
        public void SetMargins(int left, int right, int top, int bottom)
        {
            this.marginLeft = left;
            this.marginRight = right;
            this.marginTop = top;
            this.marginBottom = bottom;
        }

        /// <summary>
        /// Registers the two timer handlers and the visible-line spellcheck action; Dispose removes
        /// exactly these three.
        /// </summary>
        public void Init()
        {
            KezaWrapperView.AddAnimationHandler(OnPointerScrollTimer);
            KezaWrapperView.AddAnimationHandler(OnFastAnimationTimer);
            SpellChecker.AddSpellcheckAction(SpellcheckVisibleLines);
        }

        /// <summary>
        /// Invalidates from the top of a logical line either to the bottom of the whole sheet or to
        /// the bottom of that line plus one normal row. Line numbers past the end are clamped to
        /// the last line. For example, a line at y 100 with height 30, a NormalRowHeight of 24 and
        /// a YOffset of 18 gives a rect from 118 to 172 when everythingBelow is false.
        /// </summary>
        internal void SetNeedsDisplay(int logicalLineNum, Boolean everythingBelow, float extraHeightToInvalidate = 0)
        {
            if (!IsViewInfoCacheReady)
            {
                return;
            }
            if (logicalLineNum >= this.Document.LineCount)
            {
                logicalLineNum = this.Document.LineCount - 1;
            }
            // Cached line positions exclude the top offset, so YOffset is added to both ends of
            // the rect.
            float lineY = this.ViewInfoCache.GetLineY(logicalLineNum);
            float bottomPixel;
            if (everythingBelow)
            {
                bottomPixel = this.TotalHeight + extraHeightToInvalidate;
            }
            else
            {
                bottomPixel = lineY + this.ViewInfoCache.GetLineHeight(logicalLineNum) + NormalRowHeight + extraHeightToInvalidate;
            }
            this.SetNeedsDisplay(new SKRect(this.XOffset,
                                            lineY + YOffset,
                                            viewWidth + XOffset,
                                            bottomPixel + YOffset));
        }

        /// <summary>
        /// Used when sizing table columns: an image's width is divided among the columns so a
        /// single wide image does not claim its full width in one column. A 600-unit image measured
        /// for three columns counts as 200.
        /// </summary>
        internal float MeasureTextForCalculatingColumnWidth(TextLine textLine, int numColumns)
        {
            float width = 0;
            foreach (TextSequence sequence in textLine.GetTextSequences())
            {
                float sequenceWidth = this.MeasureText(sequence, textLine);
                if (sequence.IsImage)
                {
                    sequenceWidth /= numColumns;
                }
                width += sequenceWidth;
            }
            return width;
        }

        /// <summary>
        /// Returns the drawn width of a sequence, or of its first truncateAt characters when
        /// truncateAt is not -1. Empty text, a truncation of 0 and hidden system text measure 0.
        /// Images fit their containing width and height, icons and heading markers scale with
        /// TextSize, tabs and symbols use fixed multiples of NormalTextSize, and everything else is
        /// measured by Skia with the sequence's typeface, fake bold and fake italic skew.
        /// </summary>
        internal float MeasureText(TextSequence sequence, TextLine textLine, int truncateAt = -1)
        {
            if (sequence.Text.Length == 0 || truncateAt == 0)
            {
                return 0.0f;
            }

            if (sequence.IsSystem && this.HideSystemText)
            {
                return 0.0f;
            }

            // The clamped value then measures the whole text, but as a truncation it still
            // bypasses the width cache below.
            if (truncateAt > sequence.Text.Length)
            {
                // Sometimes we try to truncate a string we've truncated. That shouldn't be a big deal, but it gives us
                // a log warning.
                logger.Warn(LogMessage.Create($"TruncateAt {truncateAt} is longer than {sequence.Text.Length} for {sequence.Text}"));
                truncateAt = sequence.Text.Length;
            }

            // An image reports the width that goes with the tallest height fitting both the row
            // width without margins and hanging and the containing height that page layout may set
            // on the row.
            if (sequence.IsImage)
            {
                KezaImage image = sequence.Image;
                float containingWidth = textLine.LineWidthExcludingMarginsAndHanging;
                int? containingHeight = textLine.ContainingHeight;
                int maxHeight = image.GetHeightToFitInside(containingWidth, containingHeight);
                return sequence.Image.GetWidthForHeight(maxHeight);
            }
            else if (sequence.IsAttributes)
            {
                // Attribute dots, link icons and heading markers have fixed widths per unit of
                // text size, whatever their text.
                return sequence.TextSize * KezaViewConstants.ColorDotWidth;
            }
            else if (sequence.IsBrainLink)
            {
                return sequence.TextSize * KezaViewConstants.LinkIconWidth;
            }
            else if (sequence.IsLink)
            {
                return sequence.TextSize * KezaViewConstants.LinkIconWidth;
            }
            else if (sequence.IsHeadingMarker)
            {
                return sequence.TextSize * KezaViewConstants.HeadingMarkerWidth;
            }

            float measureResult;
            bool isSubstituteFont = false;

            if (sequence.IsTabs)
            {
                // Short-cut calculation to avoid calling KezaUtilities.ProcessTabsIntoSpaces(), which we know will just equal NormalTextSize * KezaViewConstants.SpacesPerTab for every tab.
                int length = truncateAt == -1 ? sequence.Text.Length : truncateAt;
                // Tabs are measured by count alone: two tabs at a NormalTextSize of 16 measure 32
                // times TabSize.
                measureResult = this.NormalTextSize * length * KezaViewConstants.TabSize;
            }
            else if (sequence.IsSymbols)
            {
                int length = truncateAt == -1 ? sequence.Text.Length : truncateAt;
                measureResult = this.NormalTextSize * length * KezaViewConstants.SymbolSize;
            }
            else
            {
                string text = sequence.Text;

                // The typeface may be a substitute; fake bold and skew are applied when
                // TypefaceManager says the face lacks the weight or slant.
                measurePaint.Typeface = TypefaceManager.Instance.GetTypeface(sequence, this.UseFixedWidthFont, out isSubstituteFont, out bool fakeIsBold, out bool fakeIsItalic);
                measurePaint.FakeBoldText = fakeIsBold;
                measurePaint.TextSkewX = fakeIsItalic ? KezaViewConstants.FakeItalicSkew : 0.0f;
                measurePaint.TextSize = sequence.TextSize;
                // Padding counts on both sides for a whole sequence and only on the left for a
                // prefix, so a SidePadding of 3 adds 6 to a full measurement and 3 to a truncated
                // one.
                float sidePadding = sequence.SidePadding * 2;
                if (truncateAt >= 0 && truncateAt < text.Length)
                {
                    // This is because we want the text size of the segment minus the right side padding.
                    sidePadding = sidePadding / 2;
                }
                // Tabs inside ordinary text are expanded to spaces by ProcessTabsIntoSpaces before
                // measuring, in the whole text or in the truncated prefix.
                measureResult = measurePaint.MeasureText(truncateAt == -1 ? KezaUtilities.ProcessTabsIntoSpaces(text) : KezaUtilities.ProcessTabsIntoSpaces(text.Substring(0, truncateAt))) + sidePadding;
            }

            // Emoji widths are scaled by the EmojiHeightModifier preference, and the scaled width
            // is what gets cached.
            if (sequence.IsEmoji)
            {
                measureResult *= KezaPreferences.EmojiHeightModifier;
            }

            // The width is measured before the cache is consulted: on a hit the stored value is
            // returned instead of the fresh one, and on a miss the fresh one is stored under
            // KeyForWidthCache.
            if (enableWidthCache)
            {
                // TruncateAt isn't included as part of the sequence, so we can't include in a key. Note that all uses of
                // TruncateAt involve text wrapping, so the results aren't cached with the sequence anyway.
                // We also can't cache widths measured with a substitute font.
                if (truncateAt == -1 && !isSubstituteFont)
                {
                    string key = sequence.KeyForWidthCache;
                    if (this.ViewInfoCache.TextSequenceWidthCache.ContainsKey(key))
                    {
                        ++widthCacheHits;
                        return this.ViewInfoCache.TextSequenceWidthCache.Get(key);
                    }
                    else
                    {
                        this.ViewInfoCache.TextSequenceWidthCache.Set(key, measureResult);
                    }
                }
                ++widthCacheMisses;
            }

            return measureResult;
        }

        public bool IsAnalogCursorVisible { get; private set; }

        /// <summary>
        /// The analog cursor is a bar twice CursorWidth wide and one NormalRowHeight tall, centred
        /// on AnalogCursorPoint.
        /// </summary>
        private SKRect AnalogCursorRect
        {
            get
            {
                return (new SKRect(AnalogCursorPoint.X - KezaViewConstants.CursorWidth,
                                   AnalogCursorPoint.Y - (NormalRowHeight / 2),
                                   AnalogCursorPoint.X + KezaViewConstants.CursorWidth,
                                   AnalogCursorPoint.Y + (NormalRowHeight / 2)));
            }
        }

        /// <summary>
        /// The previous rect is invalidated before the point moves and the new one after, so both
        /// the old and the new spot are repainted.
        /// </summary>
        public void ShowAnalogCursorAt(SKPoint point)
        {
            IsAnalogCursorVisible = true;
            KezaOrganizer.SetNeedsDisplay(this, AnalogCursorRect);
            AnalogCursorPoint = point;
            KezaOrganizer.SetNeedsDisplay(this, AnalogCursorRect);
        }

        /// <summary>
        /// Invalidating the current rect lets the next Draw, which now skips the analog cursor,
        /// paint over it.
        /// </summary>
        public void HideAnalogCursor()
        {
            IsAnalogCursorVisible = false;
            KezaOrganizer.SetNeedsDisplay(this, AnalogCursorRect);
        }

        private SKPoint AnalogCursorPoint;
        private bool didDragToAdjustSelection;
        private float lastPointerX;
        private float lastPointerY;

        /// <summary>
        /// Code lines skip markdown parsing and report Code with default justification and no
        /// blockquote or prefix; other lines are parsed with the organizer's justification lookup.
        /// </summary>
        private ParagraphType GetParagraphType(int logicalLineNumber, out string lineText, out Justification justification, out int blockquoteLevel, out int blockquoteAndJustifyTextLength)
        {
            lineText = this.Document.GetLogicalLine(logicalLineNumber, false);
            if (this.Document.IsCode(logicalLineNumber))
            {
                justification = Justification.Default;
                blockquoteLevel = blockquoteAndJustifyTextLength = 0;
                return ParagraphType.Code;
            }
            return MarkdownParseUtilities.GetParagraphType(lineText, "", out justification, out blockquoteLevel, out blockquoteAndJustifyTextLength, KezaOrganizer.GetJustification);
        }

        /// <summary>
        /// Indents or outdents every selected logical line as one undo group; only deltas of 1 and
        /// -1 are accepted. The first pass picks the mode: if every non-empty line is a bullet or
        /// task, tabs change at line starts, otherwise blockquote markers are added or removed.
        /// Empty lines never veto bullet mode.
        /// </summary>
        internal void ChangeIndent(int delta)
        {
            if (delta != 1 && delta != -1)
            {
                throw new Exception($"Invalid delta value {delta}");
            }
            this.StartGroupingActions();

            // Look at each selected line to see if we should do bullets (or not).
            bool doBullets = true;
            for (int i = this.CursorInfo.SelectionStart.LogicalLineNumber; i <= this.CursorInfo.SelectionEnd.LogicalLineNumber; ++i)
            {
                string lineText;
                Justification justification;
                int blockquoteLevel, blockquoteAndJustifyTextLength;
                ParagraphType paragraphType = GetParagraphType(i, out lineText, out justification, out blockquoteLevel, out blockquoteAndJustifyTextLength);
                // A line counts against bullet mode only if it has text and is none of the four
                // bullet types.
                if (lineText.Length > 0 && paragraphType != ParagraphType.BulletDone && paragraphType != ParagraphType.BulletTodo && paragraphType != ParagraphType.BulletOrdered && paragraphType != ParagraphType.BulletUnordered)
                {
                    doBullets = false;
                    break;
                }
            }

            for (int i = this.CursorInfo.SelectionStart.LogicalLineNumber; i <= this.CursorInfo.SelectionEnd.LogicalLineNumber; ++i)
            {
                string lineText;
                Justification justification;
                int blockquoteLevel, blockquoteAndJustifyTextLength;
                ParagraphType paragraphType = GetParagraphType(i, out lineText, out justification, out blockquoteLevel, out blockquoteAndJustifyTextLength);
                if (doBullets)
                {
                    if (lineText.Length > 0)
                    {
                        // Each non-empty line is passed as a one-line range, so
                        // ChangeTabAtStartOfLine applies its single-line rules to it.
                        ChangeTabAtStartOfLine(i, i, delta == -1);
                    }
                }
                else
                {
                    // Blockquote mode works at offset 0: outdenting deletes two characters only
                    // from lines already quoted, while indenting prepends "> " to every selected
                    // line, empty ones included.
                    TextPosition position = new TextPosition(i, 0);
                    if (delta == -1 && blockquoteLevel > 0)
                    {
                        this.Document.DeleteText(position, 2 /* blockquotes are two chars, the > and a space. */, this.CursorState);
                    }
                    else if (delta == 1)
                    {
                        this.Document.InsertText(position, "> ", this.CursorState);
                    }
                }
            }

            this.StopGroupingActions();
        }

        /// <summary>
        /// Returns how many leading characters fit in the width; a width of 1 or less gives 0.
        /// Hidden system text, images and tab runs report their whole length, so they are never
        /// split. Each symbol takes NormalTextSize times SymbolSize: with 16, a SymbolSize of 1 and
        /// 50 units free, 3 fit. Other text uses Skia's BreakText with the same typeface settings
        /// as MeasureText.
        /// </summary>
        internal int CountCharactersThatFit(TextSequence sequence, float availableWidthForThisLine)
        {
            if (sequence.Text.Length == 0 || availableWidthForThisLine <= 1.0f)
            {
                return 0;
            }

            if (sequence.IsSystem && this.HideSystemText)
            {
                return sequence.Text.Length;
            }

            if (sequence.IsImage || sequence.IsTabs)
            {
                return sequence.Text.Length;
            }

            if (sequence.IsSymbols)
            {
                // Symbols are never fixed-width.
                int count = sequence.Text.Length;
                // Each symbol is as wide as MeasureText makes it.
                return Math.Min(count, (int)(availableWidthForThisLine / (this.NormalTextSize * KezaViewConstants.SymbolSize)));
            }

            measurePaint.Typeface = TypefaceManager.Instance.GetTypeface(sequence, this.UseFixedWidthFont, out _, out bool fakeIsBold, out bool fakeIsItalic);
            measurePaint.FakeBoldText = fakeIsBold;
            measurePaint.TextSkewX = fakeIsItalic ? KezaViewConstants.FakeItalicSkew : 0.0f;
            measurePaint.TextSize = sequence.TextSize;
            // BreakText returns a count as a float; the cast drops nothing, since a count is
            // whole.
            return (int)measurePaint.BreakText(sequence.Text, availableWidthForThisLine);
        }

        /* This is here because historically width was set via the UI on some platforms. */
        public void SetWidth(int width)
        {
            // Assigning Width rewraps only when the value changes; the right-edge gradient is
            // rebuilt either way, with the previous shader disposed, so its stops follow the
            // current right edge.
            this.Width = width;

            rightEdgePaint.Shader?.Dispose();
            rightEdgePaint.Shader = SKShader.CreateLinearGradient(
                    new SKPoint(Width - KezaViewConstants.EdgeWidth, 0),
                    new SKPoint(Width, 0),
                    edgeGradientColors, null, SKShaderTileMode.Clamp
            );

            // topBottomEdgePaint has width-specific gradients, but they're set on-demand by DrawSheetEdges(), so don't
            // need to be pre-calculated here.
        }

        public bool HideCursor { get; set; }

        public bool HideSheetEdges { get; set; }

        public bool IsSpellcheckEnabled
        {
            get { return this.KezaOrganizer.IsSpellcheckEnabled; }
        }

        /// <summary>
        /// Invalidates both caret rects and, with a selection, a band across AvailableWidth from
        /// the top of the selection's first line to the row holding the last line's final
        /// character.
        /// </summary>
        public void InvalidateCursorRect()
        {
            if (this.CursorInfo.SelectionExists)
            {
                SKRect startRect = this.GetCursorRectFromTextPosition(new TextPosition(this.CursorInfo.SelectionStart.LogicalLineNumber, 0));
                SKRect endRect = this.GetCursorRectFromTextPosition(new TextPosition(this.CursorInfo.SelectionEnd.LogicalLineNumber, this.Document.GetLogicalLine(this.CursorInfo.SelectionEnd.LogicalLineNumber, false).Length - 1));
                SKRect selectionRect = new SKRect(0, startRect.Top, AvailableWidth, endRect.Bottom);
                this.SetNeedsDisplay(selectionRect);
            }

            SKRect leftRect = this.GetCursorRectFromTextPosition(this.CursorInfo.Left);
            SKRect rightRect = this.GetCursorRectFromTextPosition(this.CursorInfo.Right);
            this.SetNeedsDisplay(leftRect);
            this.SetNeedsDisplay(rightRect);
        }

        /// <summary>
        /// Lays out the lines under dirtyRect, then paints in layers, each over the ones before:
        /// page, sheet edges, search hits, marked text and selection, background areas, hover line
        /// highlight, first text pass, cursor highlight, cursor, analog cursor, resize preview,
        /// second text pass, interaction controls and finally the fade overlay. Returns the y at
        /// which LayoutLines stopped.
        /// </summary>
        public float Draw(SKCanvas canvas, SKRect dirtyRect, bool applyMarginsToRect, bool waitForImagesToLoad,
            bool widowAndOrphanProtection, bool orphanHeaderProtection, out bool reachedEndOfDocument)
        {
            // Colours are read from the theme on every draw, so a theme change needs no extra call
            // before repainting.
            this.UpdatePaintColors();

            // The rect is widened outward to whole-number edges before layout, and every fill
            // below uses the widened rect.
            dirtyRect = MathHelper.ExpandRectToNearestInts(dirtyRect);
            float layoutResult = this.LayoutLines(dirtyRect, applyMarginsToRect, waitForImagesToLoad,
                                                            widowAndOrphanProtection, orphanHeaderProtection,
                                                            out int topLogicalLineNumber, out int bottomLogicalLineNumber, out bool bottomLineFits);
            // True only when the last laid-out line is the document's last, counting a placeholder
            // line, and that line fits above the target bottom.
            reachedEndOfDocument = bottomLineFits && bottomLogicalLineNumber >= this.Document.LineCountWithPlaceholder - 1;

            canvas.DrawRect(dirtyRect, this.pagePaint);

            if (!this.HideSheetEdges)
            {
                this.DrawSheetEdges(canvas, dirtyRect);
            }

            // Draw search results. The bottom line is included, as layout steps it back to the
            // last drawn line at the end of the document; otherwise it is the line after the laid
            // out area, below the rect on screen, so its hits draw nothing.
            for (int i = topLogicalLineNumber; i <= bottomLogicalLineNumber; ++i)
            {
                if (this.searchResults.ContainsKey(i))
                {
                    foreach (Tuple<int, int> match in this.searchResults[i])
                    {
                        // Item2 is inclusive, so one is added to give the exclusive end
                        // HighlightText expects.
                        HighlightText(canvas, dirtyRect, new TextPosition(i, match.Item1), new TextPosition(i, match.Item2 + 1), searchResultPaint, false, null);
                    }
                }
            }

            const bool showMarkedText = true;
            const bool showCursor = true;
            const bool showSelection = true;

            SKRect cursorRectLeft = SKRect.Empty;
            SKRect cursorRectRight = SKRect.Empty;

            // With HideCursor set, the cursor, marked text and selection are all skipped and both
            // cursor rects stay empty.
            if (!this.HideCursor)
            {
                cursorRectLeft = this.GetCursorRectFromTextPosition(CursorInfo.Left);
                cursorPointLeft.X = cursorRectLeft.MidX;
                cursorPointLeft.Y = cursorRectLeft.MidY;
                cursorRectRight = this.GetCursorRectFromTextPosition(CursorInfo.Right);
                cursorPointRight.X = cursorRectRight.MidX;
                cursorPointRight.Y = cursorRectRight.MidY;

                // A horizontal move or click sets the flag; the next Draw records the current X of
                // both ends, so later up and down moves aim for that column.
                if (ExtraCursorInfo.isIdealCursorXUpdateNeeded)
                {
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = false;
                    ExtraCursorInfo.idealCursorXLeft = cursorPointLeft.X;
                    ExtraCursorInfo.idealCursorXRight = cursorPointRight.X;
                }

                // Draw highlighting of mark.
                if (showMarkedText && CursorInfo.MarkedTextExists)
                {
                    if (KezaPreferences.ShowMarkedTextWithUnderline)
                    {
                        UnderlineText(canvas, dirtyRect, CursorInfo.MarkStart, CursorInfo.MarkEnd, this.markedTextUnderlinePaint, false);
                    }
                    else
                    {
                        HighlightText(canvas, dirtyRect, CursorInfo.MarkStart, CursorInfo.MarkEnd, this.markedTextPaint, false, null);
                    }
                }

                // Draw highlighting of selection.
                if (showSelection && CursorInfo.SelectionExists)
                {
                    // The selection colour depends on keyboard focus, overriding the colour
                    // UpdatePaintColors set.
                    if (KezaWrapperView.HasKeyboardFocus)
                    {
                        this.selectionPaint.Color = this.KezaColors.Selection;
                    }
                    else
                    {
                        this.selectionPaint.Color = this.KezaColors.SelectionNotFocussed;
                    }
                    // Only the selection passes newlinePaint, so end-of-row arrows appear inside
                    // selections and nowhere else.
                    HighlightText(canvas, dirtyRect, CursorInfo.SelectionStart, CursorInfo.SelectionEnd, this.selectionPaint, true, this.newlinePaint);
                }
            }

            // Draw background blocks.
            this.backgroundAreaManager.Draw(canvas, dirtyRect);

            // Draw line highlighting.
            if (highlightLineTime != DateTime.MinValue)
            {
                // The hover highlight fades linearly: a quarter of the way through
                // LineHighlightTime its alpha is three quarters of the theme colour's alpha. The
                // redraw time stamp lets OnFastAnimationTimer throttle further repaints.
                TimeSpan delta = DateTime.UtcNow - highlightLineTime;
                float dt = (float)delta.TotalMilliseconds;
                if (dt < KezaViewConstants.LineHighlightTime)
                {
                    float percent = dt / KezaViewConstants.LineHighlightTime;
                    SKRect rect = GetLineHighlightRect(highlightLogicalLineNumber);
                    lineHighlightPaint.Color = this.KezaColors.LineHighlight.WithAlpha((byte)(this.KezaColors.LineHighlight.Alpha * (1.0f - percent)));
                    canvas.DrawRect(rect, lineHighlightPaint);
                    this.highlightLineRedrawTime = DateTime.UtcNow;
                }
            }

            // Text is drawn in two passes through the same manager, with the flag false here and
            // true after the cursor and resize preview; what each pass paints is decided inside
            // VisibleTextSequenceManager.
            visibleTextSequenceManager.Draw(canvas, dirtyRect, false, this.CursorState, resizingState, this.Document.IsEmpty);

            // Draw cursor highlighting.
            if (!this.HideCursor && highlightCursorTime != DateTime.MinValue)
            {
                // The cursor highlight is two vertical lines that start
                // MaxCursorHighlightExtraWidth and MaxCursorHighlightExtraHeight beyond the cursor
                // and close in on it as negPercent falls from 1 to 0.
                TimeSpan delta = DateTime.UtcNow - highlightCursorTime;
                float dt = (float)delta.TotalMilliseconds;
                if (dt < KezaViewConstants.CursorHighlightTime)
                {
                    // Blinking is suppressed while the highlight runs.
                    this.isCursorHidden = false;

                    float percent = dt / KezaViewConstants.CursorHighlightTime;
                    SKRect curRect = GetCursorRectFromTextPosition(CursorInfo.Left);
                    float negPercent = 1 - percent;
                    canvas.DrawLine(curRect.Left - (KezaViewConstants.MaxCursorHighlightExtraWidth * negPercent),
                                    curRect.Top - (KezaViewConstants.MaxCursorHighlightExtraHeight * negPercent),
                                    curRect.Left - (KezaViewConstants.MaxCursorHighlightExtraWidth * negPercent),
                                    curRect.Bottom + (KezaViewConstants.MaxCursorHighlightExtraHeight * negPercent),
                                    cursorHighlightPaint);
                    canvas.DrawLine(curRect.Right + (KezaViewConstants.MaxCursorHighlightExtraWidth * negPercent),
                                    curRect.Top - (KezaViewConstants.MaxCursorHighlightExtraHeight * negPercent),
                                    curRect.Right + (KezaViewConstants.MaxCursorHighlightExtraWidth * negPercent),
                                    curRect.Bottom + (KezaViewConstants.MaxCursorHighlightExtraHeight * negPercent),
                                    cursorHighlightPaint);
                    // The invalidated rect reaches one CursorWidth past each line so their strokes
                    // are repainted in full; invalidating it here makes the next frame come.
                    var highlightRect = new SKRect(curRect.Left - (KezaViewConstants.MaxCursorHighlightExtraWidth * negPercent) - KezaViewConstants.CursorWidth,
                                                   curRect.Top - (KezaViewConstants.MaxCursorHighlightExtraHeight * negPercent),
                                                   curRect.Right + (KezaViewConstants.MaxCursorHighlightExtraWidth * negPercent) + KezaViewConstants.CursorWidth,
                                                   curRect.Bottom + (KezaViewConstants.MaxCursorHighlightExtraHeight * negPercent));
                    this.SetNeedsDisplay(highlightRect);
                }
            }

            // Draw cursor.
            if (!this.HideCursor
                && (this.KezaWrapperView.HasKeyboardFocus || this.KezaWrapperView.ShowCursorWhenNotFocussed)
                && showCursor)
            {
                // Special case handling for draw animation cursor.
                if (this.endAniCursorTime > DateTime.UtcNow)
                {
                    // We're still animating.
                    this.DrawCursor(canvas, this.aniCursorRect, this.cursorPaint);
                    // While endAniCursorTime lies ahead the cursor is drawn at the interpolated
                    // rect. On an animated insert the strip between the moving cursor and its
                    // destination is painted in the background colour, so the new character
                    // appears only as the cursor passes it.
                    if (blockOutAppearingCharacter)
                    {
                        this.backgroundPaint.Color = GetBackgroundColorAtPosition(this.CursorInfo.Left);
                        canvas.DrawRect(this.GetBlockOutRect(this.aniCursorRect, this.destAniCursorRect), this.backgroundPaint);
                    }

                    // Draw the cursor's trail.
                    float trailAlpha = 14;
                    // Trail alpha starts at 14 and shrinks by 2% per rect, so the 31st rect gets
                    // about 7.5 before the byte conversion truncates it to 7. The loop walks a
                    // copy, and the timer replaces the list between ticks.
                    foreach (SKRect rect in this.aniCursorTrailRects.ToArray())
                    {
                        trailAlpha *= 0.98f;
                        this.cursorTrailPaint.Color = this.KezaColors.Cursor.WithAlpha((byte)trailAlpha);
                        canvas.DrawRect(rect, this.cursorTrailPaint);
                    }
                }
                else
                {
                    // With skipAnimation true this keeps srcAniCursorRect, destAniCursorRect and
                    // aniCursorRect equal to the current cursor, so the next real move glides from
                    // the right place.
                    this.AnimateCursorTo(CursorState, true, false); // We may already be in the right place, but we still want to mark a few bookkeeping details.
                    if (!this.isCursorHidden)
                    {
                        // We're dragging one of the selection heads rather than the selection tail.
                        if (didDragToAdjustSelection)
                        {
                            // After a drag that changed the cursor, the cursor is drawn at Select
                            // rather than at the caret ends.
                            var cursorToDrawThick = this.GetCursorRectFromTextPosition(CursorInfo.Select);
                            this.DrawCursor(canvas, cursorToDrawThick, this.cursorPaint);
                        }
                        else if (cursorRectLeft == cursorRectRight)
                        {
                            this.DrawCursor(canvas, cursorRectLeft, this.cursorPaint);
                        }
                        else
                        {
                            // When the caret ends differ, as after a word or image selection, each
                            // end gets its own cursor bar.
                            if (KezaViewConstants.CursorWidth >= 2)
                            {
                                // Undock the cursor ends by half the stroke width.
                                cursorRectLeft.Right -= KezaViewConstants.CursorWidth / 2;
                                cursorRectRight.Left += KezaViewConstants.CursorWidth / 2;
                            }
                            this.DrawCursor(canvas, cursorRectLeft, this.cursorPaint);
                            this.DrawCursor(canvas, cursorRectRight, this.cursorPaint);
                        }
                    }
                }
            }

            // The analog cursor is drawn after the regular cursor, so it sits on top of it.
            if (this.IsAnalogCursorVisible)
            {
                canvas.DrawRect(this.AnalogCursorRect, this.analogCursorPaint);
            }

            // The resize preview is drawn only where it meets the dirty rect. An SVG is scaled
            // uniformly by the preview width over the picture's cull width; a bitmap is rescaled
            // at device resolution using SkiaToLogicalScale. Two dashed outlines with dash phases
            // 0 and 5 then alternate the Resizing and ResizingAlt colours around the rect.
            if (this.resizingState.IsResizing && dirtyRect.IntersectsWith(this.resizingState.Rect))
            {
                float logicalToSkiaScale = this.KezaWrapperView.SkiaToLogicalScale;
                KezaImage image = this.resizingState.SourceHandle.TextSequence.Image;
                if (image.IsLoaded)
                {
                    if (image.IsSvg)
                    {
                        SKSvg svg = image.GetSvg();
                        float ratio = this.resizingState.Rect.Width / svg.Picture.CullRect.Width;
                        SKMatrix matrix = SKMatrix.CreateScale(ratio, ratio);
                        matrix.TransX = this.resizingState.Rect.Left;
                        matrix.TransY = this.resizingState.Rect.Top;
                        canvas.DrawPicture(svg.Picture, ref matrix);
                    }
                    else
                    {
                        // The scaled bitmap exists only for this draw and is disposed right after
                        // it.
                        using (SKBitmap scaledAndRotated = image.GetScaledBitmap(this.resizingState.Rect.Width * logicalToSkiaScale, this.resizingState.Rect.Height * logicalToSkiaScale))
                        {
                            canvas.DrawBitmap(scaledAndRotated, this.resizingState.Rect);
                        }
                    }
                }
                canvas.DrawRect(this.resizingState.Rect, resizingRectAltPaint);
                canvas.DrawRect(this.resizingState.Rect, resizingRectPaint);
            }

            this.visibleTextSequenceManager.Draw(canvas, dirtyRect, true, this.CursorState, resizingState, this.Document.IsEmpty);
            // Interaction controls are painted after both text passes so handles stay on top of
            // text and images.
            this.interactionControlsManager.Draw(canvas, dirtyRect, this.resizingState);

            // The overlay is drawn last so it covers everything; an alpha of 0.5 gives a byte
            // alpha of 127.
            if (hiddenAreaAlpha > 0)
            {
                this.noPagePaint.Color = this.noPagePaint.Color.WithAlpha((byte)(hiddenAreaAlpha * 255.0f));
                canvas.DrawRect(dirtyRect, this.noPagePaint);
            }
            return layoutResult;
        }

        /// <summary>
        /// Draws three stacked rects in cursorPaint, caps Scale*2 tall at top and bottom and a
        /// middle inset by twice that, then the whole rect in cursorPaint2. With Scale 1 and a
        /// 20-tall rect the caps cover 0 to 2 and 18 to 20 and the middle 4 to 16.
        /// </summary>
        private void DrawCursor(SKCanvas canvas, SKRect rect, SKPaint paint)
        {
            // Draw end caps, this always looks better for vertical cursors, especially when it's thick.
            SKRect middleRect = rect, topRect = rect, bottomRect = rect;
            float end = this.Scale * 2;
            middleRect.Top += end * 2;
            middleRect.Bottom -= end * 2;
            topRect.Bottom = topRect.Top + end;
            bottomRect.Top = bottomRect.Bottom - end;
            canvas.DrawRect(topRect, this.cursorPaint);
            canvas.DrawRect(middleRect, this.cursorPaint);
            canvas.DrawRect(bottomRect, this.cursorPaint);
            canvas.DrawRect(rect, this.cursorPaint2);
        }

        /// <summary>
        /// Code lines use the code background. Otherwise the sequence at the position supplies its
        /// background unless it is fully transparent, with the page colour as the fallback, also
        /// when the cache is not ready.
        /// </summary>
        public SKColor GetBackgroundColorAtPosition(TextPosition pos)
        {
            if (this.Document.IsCode(pos.LogicalLineNumber))
            {
                return this.KezaColors.CodeTextBackground;
            }
            TextSequence sequence = GetTextSequenceAtPosition(pos);
            if (sequence == null)
            {
                return this.KezaColors.Page;
            }
            else if (sequence.BackgroundColor.Alpha != 0)
            {
                return sequence.BackgroundColor;
            }
            else
            {
                return this.KezaColors.Page;
            }
        }

        /// <summary>
        /// Same lookup as GetBackgroundColorAtPosition, but for the text colour, falling back to
        /// NormalText.
        /// </summary>
        public SKColor GetColorAtPosition(TextPosition pos)
        {
            if (this.Document.IsCode(pos.LogicalLineNumber))
            {
                return this.KezaColors.CodeText;
            }
            TextSequence sequence = GetTextSequenceAtPosition(pos);
            if (sequence == null)
            {
                return this.KezaColors.NormalText;
            }
            else if (sequence.TextColor.Alpha != 0)
            {
                return sequence.TextColor;
            }
            else
            {
                return this.KezaColors.NormalText;
            }
        }

        /// <summary>
        /// Code lines and positions with no sequence report an em size of 1.
        /// </summary>
        public float GetTextEmSizeAtPosition(TextPosition pos)
        {
            if (this.Document.IsCode(pos.LogicalLineNumber))
            {
                return 1.0f;
            }
            TextSequence sequence = GetTextSequenceAtPosition(pos);
            if (sequence == null)
            {
                return 1.0f;
            }
            else
            {
                return sequence.EmSize;
            }
        }

        /// <summary>
        /// Code lines and fixed-width sequences report the fixed-width family; a sequence without a
        /// family, or no sequence at all, reports the default variable-width family.
        /// </summary>
        public string GetFontFamilyAtPosition(TextPosition pos)
        {
            if (this.Document.IsCode(pos.LogicalLineNumber))
            {
                return TypefaceManager.Instance.FixedWidthFontFamily;
            }
            TextSequence sequence = GetTextSequenceAtPosition(pos);
            if (sequence == null)
            {
                return TypefaceManager.Instance.DefaultVariableWidthFontFamily;
            }
            else
            {
                string fontFamily = sequence.FontFamily == null ? TypefaceManager.Instance.DefaultVariableWidthFontFamily : sequence.FontFamily;
                if (sequence.IsFixedWidth)
                {
                    // Per comment on TextSequence.IsFixedWidth, if it was explicitly set then we'll know about it here.
                    fontFamily = TypefaceManager.Instance.FixedWidthFontFamily;
                }
                return fontFamily;
            }
        }

        /// <summary>
        /// Walks the cached rows of the position's logical line and returns the first sequence
        /// whose range, inclusive at both ends, holds the offset, so at a boundary between two
        /// sequences the earlier one wins. Returns null when the cache is not ready or nothing
        /// matches.
        /// </summary>
        private TextSequence GetTextSequenceAtPosition(TextPosition pos)
        {
            if (!IsViewInfoCacheReady)
            {
                return null;
            }
            foreach (AutoDisposingList<TextLine> group in this.ViewInfoCache.GetTextLineGroups(pos.LogicalLineNumber, false))
            {
                foreach (TextLine textLine in group)
                {
                    foreach (TextSequence sequence in textLine.GetTextSequences())
                    {
                        if (sequence.Position.Offset <= pos.Offset
                            && (sequence.Position.Offset + sequence.Text.Length >= pos.Offset))
                        {
                            return sequence;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Paints a shadow only along edges the dirty rect comes within EdgeWidth of. Top and
        /// bottom strips get a linear gradient between the side edges, desktop colour beyond the
        /// page, and radial gradients in the two corner squares. topBottomEdgePaint's shader is
        /// replaced, and the previous one disposed, before each use.
        /// </summary>
        private void DrawSheetEdges(SKCanvas canvas, SKRect dirtyRect)
        {
            // Draw left "page" edge.
            SKRect edgeRect = dirtyRect;
            // The left edge is a strip EdgeWidth wide at x 0, painted with the shader
            // UpdatePaintColors built.
            if (edgeRect.Left < KezaViewConstants.EdgeWidth)
            {
                edgeRect.Right = KezaViewConstants.EdgeWidth;
                canvas.DrawRect(edgeRect, this.leftEdgePaint);
            }

            // Draw right "page" edge.
            edgeRect = dirtyRect;
            // The right edge is the last EdgeWidth of the width, using the shader SetWidth
            // rebuilt.
            if (edgeRect.Right > Width - KezaViewConstants.EdgeWidth)
            {
                edgeRect.Left = Width - KezaViewConstants.EdgeWidth;
                canvas.DrawRect(edgeRect, this.rightEdgePaint);
            }

            // Draw bottom "page" edge.
            edgeRect = dirtyRect;
            // The bottom strip runs from TotalHeight - 1 - EdgeWidth to TotalHeight - 1, between
            // the two side edges.
            if (edgeRect.Bottom > TotalHeight - 1.0f - KezaViewConstants.EdgeWidth)
            {
                edgeRect.Top = TotalHeight - 1 - KezaViewConstants.EdgeWidth;
                edgeRect.Bottom = TotalHeight - 1;
                edgeRect.Left = KezaViewConstants.EdgeWidth;
                edgeRect.Right = Width - KezaViewConstants.EdgeWidth;

                topBottomEdgePaint.Shader?.Dispose();
                topBottomEdgePaint.Shader = SKShader.CreateLinearGradient(
                        new SKPoint(0, edgeRect.Top),
                        new SKPoint(0, edgeRect.Bottom),
                        edgeGradientColors, null,
                        SKShaderTileMode.Clamp);
                canvas.DrawRect(edgeRect, topBottomEdgePaint);

                // Everything below the bottom strip inside the dirty rect is desktop colour.
                var desktopRect = dirtyRect;
                desktopRect.Top = edgeRect.Bottom;
                canvas.DrawRect(desktopRect, this.desktopPaint);

                // Each corner square is shaded by a radial gradient of radius EdgeWidth centred on
                // the strip's inner corner.
                var rect2 = edgeRect;
                rect2.Left = 0;
                rect2.Right = edgeRect.Left;
                topBottomEdgePaint.Shader?.Dispose();
                topBottomEdgePaint.Shader = SKShader.CreateRadialGradient(
                        new SKPoint(rect2.Right, rect2.Top),
                        KezaViewConstants.EdgeWidth, edgeGradientColors,
                        null, SKShaderTileMode.Clamp
                );
                canvas.DrawRect(rect2, topBottomEdgePaint);
                rect2.Left = edgeRect.Right;
                rect2.Right = Width;
                topBottomEdgePaint.Shader?.Dispose();
                topBottomEdgePaint.Shader = SKShader.CreateRadialGradient(
                        new SKPoint(rect2.Left, rect2.Top),
                        KezaViewConstants.EdgeWidth, edgeGradientColors,
                        null, SKShaderTileMode.Clamp);
                canvas.DrawRect(rect2, topBottomEdgePaint);
            }

            // Draw top "page" edge.
            edgeRect = dirtyRect;
            // The top strip mirrors the bottom one, with the gradient reversed and the desktop
            // colour above it.
            if (edgeRect.Top < KezaViewConstants.EdgeWidth)
            {
                edgeRect.Top = 0;
                edgeRect.Bottom = KezaViewConstants.EdgeWidth;
                edgeRect.Left = KezaViewConstants.EdgeWidth;
                edgeRect.Right = Width - KezaViewConstants.EdgeWidth;

                topBottomEdgePaint.Shader?.Dispose();
                topBottomEdgePaint.Shader = SKShader.CreateLinearGradient(
                        new SKPoint(0, edgeRect.Bottom),
                        new SKPoint(0, edgeRect.Top),
                        edgeGradientColors,
                        null, SKShaderTileMode.Clamp);
                canvas.DrawRect(edgeRect, topBottomEdgePaint);

                var desktopRect = dirtyRect;
                desktopRect.Bottom = edgeRect.Top;
                canvas.DrawRect(desktopRect, this.desktopPaint);

                var rect2 = edgeRect;
                rect2.Left = 0;
                rect2.Right = edgeRect.Left;
                topBottomEdgePaint.Shader?.Dispose();
                topBottomEdgePaint.Shader = SKShader.CreateRadialGradient(
                        new SKPoint(rect2.Right, rect2.Bottom),
                        KezaViewConstants.EdgeWidth,
                        edgeGradientColors,
                        null, SKShaderTileMode.Clamp
                );
                canvas.DrawRect(rect2, topBottomEdgePaint);
                rect2.Left = edgeRect.Right;
                rect2.Right = Width;
                topBottomEdgePaint.Shader?.Dispose();
                topBottomEdgePaint.Shader = SKShader.CreateRadialGradient(
                        new SKPoint(rect2.Left, rect2.Bottom),
                        KezaViewConstants.EdgeWidth,
                        edgeGradientColors,
                        null, SKShaderTileMode.Clamp);
                canvas.DrawRect(rect2, topBottomEdgePaint);
            }
        }

        /// <summary>
        /// Returns the rects covering the range with no clipping to a dirty rect; the end-of-row
        /// markers are thrown away.
        /// </summary>
        public List<SKRect> GetRectsCoveringRange(TextPosition startPosition, TextPosition endPosition)
        {
            List<SKPoint> endOfRowMarkers;
            return this.sheetGeometry.GetRectsToCoverTextRange(startPosition, endPosition, SKRect.Empty, false, false, out endOfRowMarkers);
        }

        /// <summary>
        /// Fills the rects that cover a text range. With animateWithCursor set and a glide running,
        /// the rect end that matches the destination cursor rect is pulled to the animated rect, so
        /// a selection grows or shrinks with the moving cursor. When newlinePaint is given, an
        /// arrow glyph is drawn at each end-of-row marker inside the dirty rect.
        /// </summary>
        private void HighlightText(SKCanvas canvas, SKRect dirtyRect, TextPosition startPosition, TextPosition endPosition, SKPaint paint, bool animateWithCursor, SKPaint newlinePaint)
        {
            List<SKPoint> endOfRowMarkers;
            List<SKRect> rects = this.sheetGeometry.GetRectsToCoverTextRange(startPosition, endPosition, dirtyRect, true, true, out endOfRowMarkers);
            if (rects.Count == 1)
            {
                SKRect rect = rects.First();
                if (animateWithCursor && endAniCursorTime > DateTime.UtcNow)
                {
                    if (rect.Left == destAniCursorRect.Left)
                    {
                        rect.Left = aniCursorRect.Left;
                    }
                    if (rect.Right == destAniCursorRect.Right)
                    {
                        rect.Right = aniCursorRect.Right;
                    }
                    rects[0] = rect;
                }
            }
            else if (rects.Count > 1)
            {
                SKRect first = rects.First();
                SKRect last = rects.Last();
                if (animateWithCursor && endAniCursorTime > DateTime.UtcNow)
                {
                    // For a range over several rows only the first rect's left and the last rect's
                    // right can move, and only when they lie on the destination cursor's row.
                    if (first.Left == destAniCursorRect.Left && first.Top == destAniCursorRect.Top)
                    {
                        first.Left = aniCursorRect.Left;
                    }
                    if (last.Right == destAniCursorRect.Right && last.Top == destAniCursorRect.Top)
                    {
                        last.Right = aniCursorRect.Right;
                    }
                    rects[0] = first;
                    rects[rects.Count - 1] = last;
                }
            }
            foreach (SKRect rect in rects)
            {
                // Rects outside the dirty rect are skipped.
                if (rect.IntersectsWith(dirtyRect))
                {
                    canvas.DrawRect(rect, paint);
                }
            }
            if (newlinePaint != null)
            {
                foreach (SKPoint point in endOfRowMarkers)
                {
                    if (dirtyRect.Contains(point))
                    {
                        canvas.Save();
                        canvas.Translate(point.X, point.Y);
                        // The arrow path is in unscaled units, 11 wide and 8 tall with its tip at
                        // the marker, scaled by ZoomLevel / 100, so at zoom 150 it spans 16.5 by
                        // 12.
                        canvas.Scale((float)ZoomLevel / 100.0f);

                        var path = new SKPath();
                        path.FillType = SKPathFillType.EvenOdd;
                        path.MoveTo(0, 0);
                        path.LineTo(4, -4);
                        path.LineTo(4, -1);
                        path.LineTo(9, -1);
                        path.LineTo(9, -4);
                        path.LineTo(11, -4);
                        path.LineTo(11, 1);
                        path.LineTo(4, 1);
                        path.LineTo(4, 4);
                        path.LineTo(0, 0);
                        path.Close();

                        canvas.DrawPath(path, newlinePaint);
                        canvas.Restore();
                    }
                }
            }
        }

        /// <summary>
        /// Draws a bar MarkedTextUnderlineWidth thick whose bottom sits MarkedTextUnderlineOffset
        /// below each row rect, starting one unit in from the left.
        /// </summary>
        private void UnderlineText(SKCanvas canvas, SKRect dirtyRect, TextPosition startPosition, TextPosition endPosition, SKPaint paint, bool animateWithCursor)
        {
            List<SKPoint> endOfRowMarkers;
            List<SKRect> rects = this.sheetGeometry.GetRectsToCoverTextRange(startPosition, endPosition, dirtyRect, false, false, out endOfRowMarkers);
            foreach (SKRect r in rects)
            {
                if (r.IntersectsWith(dirtyRect))
                {
                    var rect = r;
                    rect.Bottom += KezaViewConstants.MarkedTextUnderlineOffset;
                    rect.Top = rect.Bottom - KezaViewConstants.MarkedTextUnderlineWidth;
                    rect.Left = rect.Left + 1;
                    canvas.DrawRect(rect, paint);
                }
            }
        }

        /// <summary>
        /// Debug aid: fills and outlines the dirty rect, one unit smaller at the right and bottom
        /// so the stroke stays inside.
        /// </summary>
        private void DrawDirtyDebugRect(SKCanvas canvas, SKRect dirtyRect)
        {
            SKRect rect = new SKRect(dirtyRect.Left, dirtyRect.Top, dirtyRect.Right - 1, dirtyRect.Bottom - 1);
            canvas.DrawRect(rect, this.debugFillPaint);
            canvas.DrawRect(rect, this.debugPaint);
        }

        /// <summary>
        /// Debug aid: outlines each logical line's cached extent from the line under the dirty
        /// rect's top until a line bottom passes the rect or the document ends; the do-while draws
        /// at least one.
        /// </summary>
        private void DrawHeightDebugRects(SKCanvas canvas, SKRect dirtyRect)
        {
            int logicalLineNum = this.ViewInfoCache.GetLogicalLineNumberAtY(dirtyRect.Top - this.YOffset, out float startY, true);

            float left = 0;
            float right = viewWidth;
            float top = this.ViewInfoCache.GetLineY(logicalLineNum) + YOffset;
            float bottom = top;

            do
            {
                top = this.ViewInfoCache.GetLineY(logicalLineNum) + YOffset;
                bottom = this.ViewInfoCache.GetLineBottom(logicalLineNum);

                var rect = new SKRect(left, top, right, bottom);
                canvas.DrawRect(rect, this.debugPaint);

                ++logicalLineNum;
            }
            while (bottom < dirtyRect.Bottom && logicalLineNum < this.Document.LineCount);
        }

        /// <summary>
        /// True if ViewInfoCache is lazily updating total height by cycling through all logical lines. This can cause
        /// jiggling if scrolling occurs.
        /// </summary>
        public Boolean IsBackgroundHeightCaching
        {
            get
            {
                return this.ViewInfoCache.IsBackgroundHeightCaching;
            }
        }

        /// <summary>
        /// Lays out the lines covering the rect being drawn.
        /// </summary>
        /// <param name="dirtyRect">The rect being drawn.</param>
        /// <param name="applyMarginsToRect">Whether to apply the bottom margin and clip text lines to the rect.</param>
        /// <param name="waitForImagesToLoad">Whether to wait for images to load before calculating their vertical space.</param>
        private float LayoutLines(SKRect dirtyRect, bool applyMarginsToRect, bool waitForImagesToLoad,
            bool widowAndOrphanProtection, bool orphanHeaderProtection,
            out int topLogicalLineNumber, out int bottomLogicalLineNumber, out bool bottomLineFits,
            int stopAtLogicalLineNumber = -1)
        {
            // Besides filling the sequence, control and background managers, layout reports the
            // first and last logical lines touched and whether the last one fits, and returns the
            // y where it stopped. widowAndOrphanProtection keeps short tails of wrapped lines
            // together, and orphanHeaderProtection reruns layout with stopAtLogicalLineNumber so a
            // heading ending the page moves on. Without a ready cache nothing is laid out and the
            // rect's top is returned.
            if (!IsViewInfoCacheReady)
            {
                topLogicalLineNumber = 0;
                bottomLogicalLineNumber = 0;
                bottomLineFits = true;
                return dirtyRect.Top;
            }

            float extraHeight = applyMarginsToRect ? 0 : KezaViewConstants.ExtraHeightToCalculateTextDisplay; // We want to pre-cache a bit of height, even if that doesn't get displayed. Otherwise we'll be calculating new heights when we start displaying.

            // Layout starts at the logical line under the rect top, pulled up by extraHeight; the
            // reported top, shifted by extraHeight, is added to dirtyRect.Top to give the starting
            // y.
            topLogicalLineNumber = ViewInfoCache.GetLogicalLineNumberAtY(dirtyRect.Top - YOffset - extraHeight, out float top, true);
            int logicalLineNumber = topLogicalLineNumber;
            top -= extraHeight;
            float y = dirtyRect.Top + top;

            // Both managers start empty so only what this pass lays out gets drawn.
            this.visibleTextSequenceManager.Clear();
            this.backgroundAreaManager.Clear();

            // For background areas.
            ParagraphType bgParagraphType = ParagraphType.Normal;
            // Consecutive rows with the same paragraph type and blockquote level form one
            // background run, and EndParagraphType turns each finished run into a background area.
            int bgBlockquoteLevel = 0;
            float bgStartingY = y;

            float bottom;

            // With margins applied the bottom margin stays free; otherwise layout runs extraHeight
            // beyond the rect bottom.
            if (applyMarginsToRect)
            {
                bottom = -this.MarginBottom;
            }
            else
            {
                bottom = extraHeight;
            }

            float targetY = dirtyRect.Bottom + bottom;
            bool isLastLineRequiredToMeetTargetY = false;
            // Stays false until a row is actually placed, so the first row of a page is never
            // pushed off, however tall it is.
            bool isFirstRowDrawn = false;

            // For page breaking.
            ParagraphType lastNonWhiteSpaceLineParagraphType = ParagraphType.Unknown;
            int lastNonHeadingLogicalLineNumber = -1;

            // Stops at the target y, at the document end counting a placeholder line, at the
            // forced stop line, or once a row has been cut short.
            while (y < targetY && logicalLineNumber < this.Document.LineCountWithPlaceholder && logicalLineNumber != stopAtLogicalLineNumber && !isLastLineRequiredToMeetTargetY)
            {
                int doNotRenderAfterGroup = -1;

                // Widow and orphan rule: counts how many of the line's rows fit above targetY. If
                // only one fits, the line moves whole to the next page. If all but one fit, a line
                // of under four rows moves whole, and a longer one is cut before row index
                // groupCount - 1 and ends the page. Rows of 20 with y 900 and target 970 give 3
                // fitting rows of 5, which matches neither case, so the per-row check below cuts
                // it.
                if (widowAndOrphanProtection)
                {
                    // Heights come from the cache, so the check needs no layout of the line's
                    // rows.
                    LogicalLineHeightInfo heightInfo = this.ViewInfoCache.GetLogicalLineHeightInfo(logicalLineNumber);
                    int groupCount = heightInfo.TextLineCount;
                    // Widow/orphan rule for a wrapped line near the page bottom. A line that starts
                    // an empty page is split wherever the page ends.
                    if (groupCount > 1 && isFirstRowDrawn)
                    {
                        float cumulative = y;
                        int highestGroupToRender = 0;
                        for (int groupNumber = 0; groupNumber < groupCount; ++groupNumber)
                        {
                            cumulative += heightInfo.GetTextLineHeight(groupNumber);
                            if (cumulative > targetY)
                            {
                                break;
                            }
                            highestGroupToRender = groupNumber + 1;
                        }

                        if (highestGroupToRender < groupCount)
                        {
                            if (highestGroupToRender == 1)
                            {
                                break;
                            }
                            else if (highestGroupToRender == groupCount - 1)
                            {
                                if (groupCount < 4)
                                {
                                    break;
                                }
                                else
                                {
                                    doNotRenderAfterGroup = groupCount - 1;
                                    isLastLineRequiredToMeetTargetY = true;
                                }
                            }
                        }
                    }
                }

                // The rows are copied into plain lists; a table line has one list per column, and
                // the table code below treats their count as the number of columns.
                List<AutoDisposingList<TextLine>> lineGroups = this.ViewInfoCache.GetTextLineGroups(logicalLineNumber, false);
                var textLinesList = new List<List<TextLine>>();
                foreach (AutoDisposingList<TextLine> lineGroup in lineGroups)
                {
                    var list = new List<TextLine>();
                    foreach (TextLine textLine in lineGroup)
                    {
                        list.Add(textLine);
                    }
                    textLinesList.Add(list);
                }

                // down tracks the lowest row bottom over all column groups, so a table row is as
                // tall as its tallest cell.
                float down = y;
                for (int groupNumber = 0; groupNumber < textLinesList.Count; ++groupNumber)
                {
                    List<TextLine> lineGroup = textLinesList[groupNumber];
                    float lineBottom = y;

                    // Only the row holding the cursor on the cursor's own line is spellchecked
                    // here; SpellcheckVisibleLines covers the others.
                    if (this.CursorInfo.Left.LogicalLineNumber == logicalLineNumber && this.IsSpellcheckEnabled && this.spellChecker != null)
                    {
                        foreach (TextLine textLine in lineGroup)
                        {
                            if (textLine.StartPosition <= this.CursorInfo.Left && textLine.EndPosition >= this.CursorInfo.Left)
                            {
                                textLine.Spellcheck(spellChecker, CursorInfo);
                            }
                        }
                    }

                    // Hits for this line are recomputed from the rows just laid out, so the search
                    // drawing in Draw sees offsets that match the current wrap.
                    HighlightSearchResults(lineGroup, logicalLineNumber);
                    // A group's paragraph type and blockquote level are taken from its first row.
                    ParagraphType paragraphType = lineGroup[0].ParagraphType;
                    int blockquoteLevel = lineGroup[0].BlockquoteLevel;

                    if (paragraphType != bgParagraphType || bgBlockquoteLevel != blockquoteLevel)
                    {
                        EndParagraphType(bgParagraphType, bgBlockquoteLevel, bgStartingY, lineBottom);
                        bgParagraphType = paragraphType;
                        bgBlockquoteLevel = blockquoteLevel;
                        bgStartingY = lineBottom;
                    }

                    for (int groupLineNumber = 0; groupLineNumber < lineGroup.Count && groupLineNumber != doNotRenderAfterGroup; ++groupLineNumber)
                    {
                        TextLine textLine = lineGroup[groupLineNumber];
                        if (applyMarginsToRect)
                        {
                            // Page layout gives each row the dirty rect's height as its containing
                            // height, so MeasureText fits images inside it.
                            textLine.ContainingHeight = (int)dirtyRect.Height;
                        }
                        float lineHeight = textLine.GetHeight(this.Document, waitForImagesToLoad);
                        lineBottom += lineHeight;

                        bool skipDrawingTextLine = false;
                        if (applyMarginsToRect)
                        {
                            // If this text line goes outside the target bottom border, don't draw it,
                            // unless it starts the page (an image as tall as the page never fits) or is
                            // the document's final empty line, which needs no page of its own.
                            if (lineBottom > targetY && isFirstRowDrawn && !(logicalLineNumber == this.Document.LineCount - 1 && textLine.IsWhiteSpaceOrEmpty))
                            {
                                lineBottom -= lineHeight;
                                isLastLineRequiredToMeetTargetY = true;
                                break;
                            }

                            // Are we outside the top border. A row is judged by its middle, so float
                            // error in the line sums can't skip the row that starts a page.
                            if (lineBottom - lineHeight / 2 < dirtyRect.Top)
                            {
                                skipDrawingTextLine = true;
                            }
                        }

                        if (!skipDrawingTextLine)
                        {
                            // The last non-blank row's type and the last non-heading line are
                            // tracked for the orphan-heading check after the loop.
                            if (!textLine.IsWhiteSpaceOrEmpty)
                            {
                                lastNonWhiteSpaceLineParagraphType = textLine.ParagraphType;
                                if (!this.IsHeading(textLine.ParagraphType))
                                {
                                    lastNonHeadingLogicalLineNumber = logicalLineNumber;
                                }
                            }

                            // The first drawn row keeps its own y, so the y returned is the true row
                            // boundary where the next page starts.
                            isFirstRowDrawn = true;

                            // Sequences are placed left to right from the row's starting x, each
                            // on the row's baseline, and each gets whatever interaction controls
                            // it needs at its outer bounds.
                            float x = this.GetStartingXForTextLine(textLine, true);
                            float baselineOffset = textLine.GetBaselineOffset(this.KezaOrganizer.LineSpacing);
                            VisibleTextSequenceManager.VisibleTextSequence previousVisibleTextSequence = null;
                            foreach (TextSequence sequence in textLine.GetTextSequences().ToList())
                            {
                                VisibleTextSequenceManager.VisibleTextSequence visibleTextSequence = 
                                    this.visibleTextSequenceManager.Add(sequence, x, lineBottom - textLine.PaddingBottom + baselineOffset, textLine, waitForImagesToLoad, previousVisibleTextSequence);
                                this.interactionControlsManager.CreateInteractionControls(sequence, visibleTextSequence.OuterBounds, this.CursorState);
                                x += visibleTextSequence.Width;
                                previousVisibleTextSequence = visibleTextSequence;
                            }
                        }
                    }
                    down = Math.Max(lineBottom, down);
                }

                // Cells between the first and last column groups get a background area spanning
                // the row's full height; cellLeft starts TableCellPadding left of the first
                // group's text and advances by each column width from TableInfo.
                if (this.Document.IsTable(logicalLineNumber))
                {
                    TableInfo tableInfo = this.ViewInfoCache.GetTableInfo(logicalLineNumber);
                    if (tableInfo != null)
                    {
                        float cellLeft = GetStartingXForTextLine(textLinesList[0][0], false) - TableCellPadding;
                        for (int column = 0; column < textLinesList.Count; ++column)
                        {
                            float cellWidth = tableInfo.GetColumnWidth(column);
                            if (column != 0 && column != textLinesList.Count - 1)
                            {
                                this.backgroundAreaManager.AddBackgroundArea(new SKRect(cellLeft, y, cellLeft + cellWidth, down), tableInfo.GetTableCellType(logicalLineNumber));
                            }
                            cellLeft += cellWidth;
                        }
                    }
                    else
                    {
                        logger.Error(LogMessage.Create($"Missing table info at line {logicalLineNumber}"));
                    }
                }
                // The next logical line starts below the tallest column group.
                y = down;
                ++logicalLineNumber;
            }

            // The last open background run is closed at the final y.
            this.EndParagraphType(bgParagraphType, bgBlockquoteLevel, bgStartingY, y);

            // Work out what the last fully-displayed line was, and what remains of total height.
            bottomLogicalLineNumber = logicalLineNumber;
            // The loop leaves logicalLineNumber one past the last line it laid out; at the
            // document end or the forced stop line it is stepped back to the last line drawn,
            // otherwise it names the line after the laid-out area.
            if (bottomLogicalLineNumber == this.Document.LineCount || bottomLogicalLineNumber == stopAtLogicalLineNumber)
            {
                // Drawn all the available lines.
                bottomLogicalLineNumber--;
            }
            // bottomLineFits requires the bottom line's full cached height to end above targetY,
            // or layout to have run off the document's end with no row cut short.
            LogicalLineHeightInfo lastLineHeightInfo = this.ViewInfoCache.GetLogicalLineHeightInfo(bottomLogicalLineNumber);
            float lastLineY = y + lastLineHeightInfo.TotalHeight;

            // Layout running off the end of the document with no row cut short also fits.
            bottomLineFits = targetY >= lastLineY || (logicalLineNumber == this.Document.LineCountWithPlaceholder && !isLastLineRequiredToMeetTargetY);

            if (this.IsHeading(lastNonWhiteSpaceLineParagraphType) & orphanHeaderProtection)
            {
                if (lastNonHeadingLogicalLineNumber == -1)
                {
                    // We can't stop at orphan heading because there's no non-heading text on the page.
                    logger.Info(LogMessage.Create($"Can't prevent orphan header because there is no normal content on this page"));
                }
                else
                {
                    int stopAtLogicalLineNumberNew = lastNonHeadingLogicalLineNumber + 1;
                    logger.Info(LogMessage.Create($"Preventing orphan header by ending page at logical line number {stopAtLogicalLineNumberNew}"));
                    return LayoutLines(dirtyRect, applyMarginsToRect, waitForImagesToLoad, widowAndOrphanProtection, orphanHeaderProtection, out topLogicalLineNumber, out bottomLogicalLineNumber, out bottomLineFits,
                                        stopAtLogicalLineNumberNew);
                }
            }

            return y;
        }

        /// <summary>
        /// Relies on Heading1 through Heading6 being consecutive values of ParagraphType.
        /// </summary>
        private bool IsHeading(ParagraphType paragraphType)
        {
            return paragraphType >= ParagraphType.Heading1 && paragraphType <= ParagraphType.Heading6;
        }

        /// <summary>
        /// Plain search: the target is escaped, and wrapped in lookarounds when only whole words
        /// should match.
        /// </summary>
        public void Search(string targetString, bool searchTags, bool caseSensitive, bool wholeWordsOnly)
        {
            this.Search(targetString, searchTags, false, caseSensitive, wholeWordsOnly);
        }

        /// <summary>
        /// The pattern is used as given, so an invalid one throws from the Regex constructor;
        /// whole-word matching is not applied.
        /// </summary>
        public void SearchWithRegEx(string regExString, bool searchTags, bool caseSensitive)
        {
            this.Search(regExString, searchTags, true, caseSensitive, false);
        }

        /// <summary>
        /// Selects the next or previous hit, wrapping around the document, then scrolls to it and
        /// flashes the cursor. Returns at once when no search is active or no hit is stored.
        /// </summary>
        public void SelectSearch(SearchDirection direction)
        {
            if (!this.IsSearchActive || this.SearchResultCount == 0)
            {
                return;
            }
            BeginPossibleCursorChange();

            bool next = direction == SearchDirection.Next;
            // Without a selection, Next starts one position before the cursor so a hit beginning
            // exactly at the cursor qualifies; with a selection, a hit starting at the selection
            // start is skipped, which steps past the selected hit.
            TextPosition pos = next && !this.CursorInfo.SelectionExists ? TextPosition.FromPosition(this.CursorInfo.SelectionStart, -1) : this.CursorInfo.SelectionStart;
            bool found = false;
            int increment = next ? 1 : -1;
            while (!found)
            {
                int logicalLine = pos.LogicalLineNumber;
                while (next ? logicalLine < this.Document.LineCount : logicalLine >= 0)
                {
                    if (searchResults.ContainsKey(logicalLine))
                    {
                        var matches = searchResults[logicalLine];
                        // Going backwards, a line's hits are walked from last to first on a copy,
                        // so the stored list keeps its order.
                        if (!next)
                        {
                            matches = new List<Tuple<int, int>>(matches);
                            matches.Reverse();
                        }
                        foreach (Tuple<int, int> match in matches)
                        {
                            // On the starting line, forward search skips hits starting at or
                            // before pos and backward search skips hits starting at or after it.
                            if (pos.LogicalLineNumber == logicalLine
                                && ((next && match.Item1 <= pos.Offset) || (!next && match.Item1 >= pos.Offset)))
                            {
                                continue;
                            }
                            // Select and Left go to the hit's first character and Right one past
                            // its last.
                            this.CursorInfo.Select = this.CursorInfo.Left = new TextPosition(logicalLine, match.Item1);
                            this.CursorInfo.Right = new TextPosition(logicalLine, match.Item2 + 1);
                            found = true;
                            break;
                        }
                        if (found)
                        {
                            break;
                        }
                    }
                    logicalLine += increment;
                }
                if (!found)
                {
                    // Wrap around.
                    if (next)
                    {
                        // Wrapping forward restarts one position before the document start so a
                        // hit at the first character qualifies; wrapping back restarts at the
                        // document end.
                        pos = TextPosition.FromPosition(this.Document.StartOfDocumentPosition, -1);
                    }
                    else
                    {
                        pos = this.Document.EndOfDocumentPosition;
                    }
                }
            }

            // Scrolling happens before the bracket closes, so the caret is in view when the change
            // is reported.
            this.MaybeScrollBasedOnCursorLocation();
            EndPossibleCursorChange();
            this.HighlightCursorLocation();
        }

        /// <summary>
        /// Stores the options, builds the pattern, rescans every logical line and invalidates the
        /// whole sheet. A null or empty target leaves SearchRx null, so the rescan clears every
        /// line and the search becomes inactive. Whole-word mode wraps the escaped text in a
        /// lookbehind and lookahead for a non-word character or line edge: "a.b" becomes
        /// (?&lt;=(\W|^))(a\.b)(?=(\W|$)), with the word itself in group 2.
        /// </summary>
        void Search(string targetString, bool searchTags, bool isRegEx, bool caseSensitive, bool wholeWordsOnly)
        {
            SearchTags = searchTags;
            SearchCaseSensitive = caseSensitive;
            SearchWholeWordsOnly = wholeWordsOnly;

            if (isRegEx)
            {
                SearchRxString = targetString;
            }
            else if (SearchWholeWordsOnly)
            {
                SearchRxString = @"(?<=(\W|^))(" + Regex.Escape(targetString) + @")(?=(\W|$))";
            }
            else
            {
                SearchRxString = Regex.Escape(targetString);
            }

            if (String.IsNullOrEmpty(targetString))
            {
                SearchRx = null;
            }
            else
            {
                // Ignoring case is the only option ever applied.
                SearchRx = new Regex(SearchRxString, SearchCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
            }

            // Replacement later uses this to decide whether tag text inside a hit is kept.
            wasSearchDoneWithSearchTags = searchTags;

            for (int i = 0; i < this.Document.LineCount; ++i)
            {
                this.HighlightSearchResults(i);
            }

            SetNeedsDisplay(0, true, 0);
        }

        /// <summary>
        /// Flattens every row of every column group of the line, in order, and searches them as one
        /// list.
        /// </summary>
        private void HighlightSearchResults(int logicalLineNumber)
        {
            List<AutoDisposingList<TextLine>> visualLineGroup = this.ViewInfoCache.GetTextLineGroups(logicalLineNumber, false);
            var textLines = new List<TextLine>();
            foreach (AutoDisposingList<TextLine> group in visualLineGroup)
            {
                foreach (TextLine textLine in group)
                {
                    textLines.Add(textLine);
                }
            }

            this.HighlightSearchResults(textLines, logicalLineNumber);
        }

        private void ShiftSearchResults(int logicalLineNumber, int delta)
        {
            if (delta < 0)
            {
                for (int i = 0; i < -delta; ++i)
                {
                    int ln = logicalLineNumber + i;
                    if (this.searchResults.ContainsKey(ln))
                    {
                        this.searchResults.Remove(ln);
                    }
                }
            }

            if (delta > 0)
            {
                // Adding lines, so counting down is safer.
                for (int i = this.Document.LineCount - 1; i > logicalLineNumber; --i)
                {
                    if (this.searchResults.ContainsKey(i))
                    {
                        List<Tuple<int, int>> value = this.searchResults[i];
                        this.searchResults[i + delta] = value;
                        this.searchResults.Remove(i);
                    }
                }
            }
            else
            {
                for (int i = logicalLineNumber; i < this.Document.LineCount - delta; ++i)
                {
                    if (this.searchResults.ContainsKey(i))
                    {
                        List<Tuple<int, int>> value = this.searchResults[i];
                        this.searchResults[i + delta] = value;
                        this.searchResults.Remove(i);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the selected search result.
        /// </summary>
        public bool ReplaceSelectedSearchResult(string text)
        {
            // Replacement happens only when the selection is exactly one stored hit; tags inside
            // it are kept unless the search itself covered tag text.
            if (!this.IsSearchResultSelected)
            {
                return false;
            }

            return ReplaceRangeWithText(this.CursorInfo.SelectionStart, this.CursorInfo.SelectionEnd, text, !this.wasSearchDoneWithSearchTags);
        }

        /// <summary>
        /// Replaces every hit from the document start and returns the count. Each round selects the
        /// next hit if none is selected, replaces it and remembers where it started. The loop ends
        /// when no hit can be selected or the next selection starts before the previous one, which
        /// is how wrapping back to the top is detected.
        /// </summary>
        public int ReplaceAllSearchResults(string text)
        {
            if (!this.IsSearchActive)
            {
                return 0;
            }

            // Move to start.
            this.MoveCursor(MoveCursorCommand.StartOfDocument, false, false);

            // lastSelectionStart begins at the document start, so the first hit anywhere is
            // accepted.
            int replacesDone = 0;
            TextPosition lastSelectionStart = this.Document.StartOfDocumentPosition;
            while (true)
            {
                if (!this.IsSearchResultSelected)
                {
                    this.SelectSearch(SearchDirection.Next);
                }
                if (!this.IsSearchResultSelected || this.CursorInfo.SelectionStart < lastSelectionStart)
                {
                    break;
                }
                ReplaceSelectedSearchResult(text);
                replacesDone++;
                lastSelectionStart = this.CursorInfo.SelectionStart;
            }

            return replacesDone;
        }

        /// <summary>
        /// With tags included the range is replaced outright. Otherwise the text of every system or
        /// image sequence starting inside the range is collected from the current layout and
        /// appended after the replacement, so formatting and images survive, and redundant
        /// formatting is then cleaned on each line the new text spans. The whole edit is one undo
        /// group.
        /// </summary>
        private bool ReplaceRangeWithText(TextPosition start, TextPosition end, string text, bool excludeTags)
        {
            if (!excludeTags)
            {
                this.InsertTextReplacingRange(text, start, end);
            }
            else
            {
                int startLine = this.CursorInfo.SelectionStart.LogicalLineNumber;
                int endLine = this.CursorInfo.SelectionEnd.LogicalLineNumber;
                var sequences = new List<TextSequence>();
                for (int i = startLine; i <= endLine; ++i)
                {
                    List<AutoDisposingList<TextLine>> visualLineGroup = this.ViewInfoCache.GetTextLineGroups(i, false);
                    foreach (AutoDisposingList<TextLine> visualLines in visualLineGroup)
                    {
                        foreach (TextLine textLine in visualLines)
                        {
                            sequences.AddRange(textLine.GetTextSequences());
                        }
                    }
                }

                var tagsToKeep = new StringBuilder();
                foreach (TextSequence sequence in sequences)
                {
                    // Sequences arrive in document order, so the scan skips those before start and
                    // stops at the first one at or past end.
                    if (sequence.Position < start)
                    {
                        continue;
                    }
                    if (sequence.Position >= end)
                    {
                        break;
                    }

                    if (sequence.IsSystem || sequence.IsImage)
                    {
                        tagsToKeep.Append(sequence.Text);
                    }
                }

                this.StartGroupingActions();
                this.InsertTextReplacingRange(text + tagsToKeep.ToString(), start, end);
                if (tagsToKeep.Length > 0)
                {
                    // The replacement's line count decides how many lines are cleaned: "a\nb"
                    // cleans the start line and the one after it.
                    int logicalLineCount = text.Split('\n').Length;
                    for (int i = 0; i < logicalLineCount; ++i)
                    {
                        this.Document.RemoveRedundantFormattingTags(start.LogicalLineNumber + i, this.CursorState);
                    }
                }

                this.StopGroupingActions();
            }
            return true;
        }

        /// <summary>
        /// A null target with isRegEx true leaves SearchRxString and SearchRx null, so the rescan
        /// in Search removes every stored hit.
        /// </summary>
        public void ClearSearch()
        {
            this.Search(null, false, true, true, false);
        }

        /// <summary>
        /// Total hits over all lines, recounted on every read.
        /// </summary>
        public int SearchResultCount
        {
            get
            {
                int count = 0;
                foreach (List<Tuple<int, int>> matches in this.searchResults.Values)
                {
                    count += matches.Count;
                }
                return count;
            }
        }

        public bool IsSearchActive
        {
            get
            {
                return SearchRx != null;
            }
        }

        /// <summary>
        /// True only when a search is active and the selection starts and ends exactly at one hit
        /// stored for the selection's first line.
        /// </summary>
        public bool IsSearchResultSelected
        {
            get
            {
                if (!this.IsSearchActive)
                {
                    return false;
                }
                if (!this.searchResults.ContainsKey(this.CursorInfo.SelectionStart.LogicalLineNumber))
                {
                    return false;
                }
                foreach (Tuple<int, int> match in this.searchResults[this.CursorInfo.SelectionStart.LogicalLineNumber])
                {
                    if (match.Item1 == this.CursorInfo.SelectionStart.Offset && match.Item2 + 1 == this.CursorInfo.SelectionEnd.Offset)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Replaces one line's stored hits with a fresh scan of its rows. The old entry is removed
        /// first, so an inactive search leaves the line empty. Without tags, match indexes in the
        /// plain text map back to document offsets through plainTextIndex, and zero-length matches,
        /// such as a pattern like a* produces, are skipped. If plain characters sit at offsets 2
        /// and 3 after a two-character tag, a match at 0 of length 2 is stored as (2, 3).
        /// </summary>
        private void HighlightSearchResults(List<TextLine> textLines, int logicalLineNumber)
        {
            lock (this.searchResultsLock)
            {
                if (this.searchResults.ContainsKey(logicalLineNumber))
                {
                    this.searchResults.Remove(logicalLineNumber);
                }
                if (!this.IsSearchActive)
                {
                    return;
                }

                string text = this.GetTextForSearch(SearchTags, textLines, out List<int> plainTextIndex);

                // Matching runs on the concatenated text of all the rows, so a hit may span a wrap
                // point.
                var matches = SearchRx.Matches(text);

                if (matches.Count > 0)
                {
                    // Format of tuple is startInclusive, endInclusive.
                    var result = new List<Tuple<int, int>>();
                    foreach (Match match in matches)
                    {
                        // In whole-word mode the hit is group 2, the escaped target, rather than
                        // the whole match.
                        int indexToUse = SearchWholeWordsOnly ? match.Groups[2].Index : match.Index;
                        int lengthToUse = SearchWholeWordsOnly ? match.Groups[2].Length : match.Length;
                        if (lengthToUse == 0)
                        {
                            // An empty match covers no text to select or highlight.
                            continue;
                        }

                        // With tags included, match indexes are used as offsets directly.
                        int startOffset = SearchTags ? indexToUse : plainTextIndex[indexToUse];
                        int endOffset = SearchTags ? indexToUse + lengthToUse - 1 : plainTextIndex[indexToUse + lengthToUse - 1];
                        result.Add(new Tuple<int, int>(startOffset, endOffset));
                    }

                    this.searchResults[logicalLineNumber] = result;
                }
            }
        }

        /// <summary>
        /// With tags, the rows' sequence texts are concatenated as they are. Without tags, system,
        /// image, link and BrainLink sequences are dropped, and plainTextIndex records, for each
        /// kept character, its document offset computed from its sequence's start offset.
        /// </summary>
        private string GetTextForSearch(bool includeTags, List<TextLine> textLines, out List<int> plainTextIndex)
        {
            var text = new StringBuilder();
            plainTextIndex = null;
            if (!includeTags)
            {
                plainTextIndex = new List<int>();
                int sequenceOffset = 0;
                foreach (TextLine textLine in textLines)
                {
                    foreach (TextSequence sequence in textLine.GetTextSequences().ToList())
                    {
                        sequenceOffset = sequence.Position.Offset;
                        if (!sequence.IsSystem && !sequence.IsImage && !sequence.IsLink && !sequence.IsBrainLink)
                        {
                            text.Append(sequence.Text);
                            for (int i = 0; i < sequence.Text.Length; ++i)
                            {
                                plainTextIndex.Add(sequenceOffset + i);
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (TextLine textLine in textLines)
                {
                    foreach (TextSequence sequence in textLine.GetTextSequences().ToList())
                    {
                        text.Append(sequence.Text);
                    }
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Adds one background area for a run of rows unless the run is empty. The rect spans the
        /// text area between the margins, inset on both sides by one blockquote indent per level,
        /// then inflated by fixed amounts. At level 2 with NormalTextSize 16, each side moves in by
        /// 32 times BlockquoteIndentSize.
        /// </summary>
        private void EndParagraphType(ParagraphType paragraphType, int blockquoteLevel, float top, float bottom)
        {
            if (top < bottom)
            {
                float indentSize = this.NormalTextSize * KezaViewConstants.BlockquoteIndentSize * blockquoteLevel;
                var rect = new SKRect(this.marginLeft + XOffset + indentSize, top, this.marginLeft + XOffset + this.AvailableWidth - indentSize, bottom);
                rect.Inflate(KezaViewConstants.BackgroundAreaRectWidthInflate, KezaViewConstants.BackgroundAreaRectHeightInflate);
                this.backgroundAreaManager.AddBackgroundArea(rect, paragraphType);
            }
        }

        /// <summary>
        /// Collapses the whole cursor to the validated position under the point and asks the next
        /// Draw to refresh the ideal X.
        /// </summary>
        public void OnPointerDrag(float x, float y)
        {
            TextSequence sequence;
            bool isNearer;
            bool isOnItem;
            TextPosition position = this.sheetGeometry.GetTextPositionFromPoint(x, y, false, out sequence, out isNearer, out isOnItem);

            this.BeginPossibleCursorChange();
            this.CursorInfo.Right = this.CursorInfo.Select = this.CursorInfo.Left = this.Document.ValidateTextPosition(position, DirectionPreference.None, this.HideSystemText, false);
            this.EndPossibleCursorChange();
            ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
        }

        /// <summary>
        /// Handles a press. With buttonNumber 1 the cursor may move when the click is outside the
        /// selection, and the context menu opens. Otherwise, without shift, links, task markers and
        /// interaction controls are tried first and return once handled; then, unless only
        /// interactive controls are wanted, the cursor is placed: an image click selects the image,
        /// double and triple clicks select a word or logical line, and a single click moves the
        /// caret, keeping Select only when shift is held.
        /// </summary>
        public void OnPointerDown(float x, float y, int clickCount, int buttonNumber, bool isShift, bool isControl, bool isAlt, bool isCmd, bool interactiveControlsOnly, out bool didActionResult)
        {
            didActionResult = false;

            // Get the position of the mouse click.
            TextSequence sequence;
            bool nearer;
            bool isOnItem;
            TextPosition position = this.sheetGeometry.GetTextPositionFromPoint(x, y, false, out sequence, out nearer, out isOnItem);

            if (buttonNumber == 1)
            {
                // The cursor moves only for a click outside any current selection, and only when
                // MoveCursorOnRightClick is on.
                if (!this.CursorInfo.SelectionExists || this.CursorInfo.SelectionStart > position || this.CursorInfo.SelectionEnd < position)
                {
                    if (KezaPreferences.MoveCursorOnRightClick)
                    {
                        this.BeginPossibleCursorChange();
                        this.CursorInfo.Right = this.CursorInfo.Select = this.CursorInfo.Left = this.Document.ValidateTextPosition(position, DirectionPreference.None, this.HideSystemText, false);
                        this.EndPossibleCursorChange();
                    }
                }
                this.KezaWrapperView.ShowContextMenu(x, y, position);
                return;
            }
            else
            {
                if (!isShift)
                {
                    // Is the cursor inside a link?
                    if (sequence != null && isOnItem && !interactiveControlsOnly)
                    {
                        // A "-" or "+" symbol is a task marker; clicking swaps one for the other
                        // with a delete and an insert in one undo group.
                        if (sequence.IsSymbols)
                        {
                            if (sequence.Text == "-" || sequence.Text == "+")
                            {
                                // Toggle task.
                                string newText = sequence.Text == "-" ? "+" : "-";
                                this.StartGroupingActions();
                                this.Document.DeleteText(sequence.Position, 1, this.CursorState);
                                this.Document.InsertText(sequence.Position, newText, this.CursorState);
                                this.StopGroupingActions();
                                didActionResult = true;
                                return;
                            }
                        }
                        else if (sequence.IsLink || sequence.IsBrainLink)
                        {
                            if (this.KezaOrganizer.OnLinkClicked(sequence.LinkText))
                            {
                                didActionResult = true;
                                return;
                            }
                        }
                        else if (sequence.IsLinkText)
                        {
                            // Link text opens only with the right modifier: Cmd when the wrapper
                            // view uses the Cmd key for links, otherwise Control, or any click
                            // when the item is an image or system text is hidden. When
                            // OnLinkClicked returns false the click falls through to cursor
                            // placement.
                            if ((this.KezaWrapperView.UseCmdKeyToOpenLinks ? isCmd : (isControl || sequence.IsImage || this.KezaOrganizer.HideSystemText)) && this.KezaOrganizer.OnLinkClicked(sequence.LinkText))
                            {
                                didActionResult = true;
                                return;
                            }
                        }
                    }

                    // A resize handle starts an image resize drag, repainting any previous preview
                    // first; a selection handle starts a handle drag. Both mark the pointer as
                    // pressed and return without moving the cursor.
                    InteractionControl control = this.interactionControlsManager.GetInteractionControlFromPoint(x, y);
                    if (control != null && control is ResizeHandle)
                    {
                        if (resizingState.IsResizing)
                        {
                            this.SetNeedsDisplay(resizingState.Rect);
                        }
                        resizingState.SourceHandle = control as ResizeHandle;
                        resizingState.StartDrag(x, y);
                        this.SetNeedsDisplay(resizingState.Rect);
                        IsPointerPressing = true;
                        didActionResult = true;
                        return;
                    }
                    else if (control != null && control is SelectionHandle)
                    {
                        selectionHandleBeingDragged = control as SelectionHandle;
                        IsPointerPressing = true;
                        didActionResult = true;
                        return;
                    }
                }

                if (interactiveControlsOnly)
                {
                    return;
                }

                // Any other press abandons a resize preview without applying it.
                if (resizingState.IsResizing)
                {
                    this.SetNeedsDisplay(resizingState.Rect);
                    resizingState.Clear();
                }

                logger.Debug(LogMessage.Create($"PointerDown at {position}"));
                this.BeginPossibleCursorChange();
                {
                    // The mouse wasn't inside a link.
                    if (sequence != null && sequence.IsImage && isOnItem)
                    {
                        // If the sequence is an image then we always want to highlight the entire width of the image, so
                        // we can then copy it or resize it.
                        this.CursorInfo.Left = sequence.Position;
                        // An image click selects the image's full text range so it can be copied
                        // or resized; shift keeps the existing anchor.
                        this.CursorInfo.Right = TextPosition.FromPosition(sequence.Position, sequence.Text.Length);
                        if (!isShift)
                        {
                            this.CursorInfo.Select = this.CursorInfo.Left;
                        }
                        didActionResult = true;
                    }
                    else
                    {
                        // The mode chosen here is kept for the drag that may follow, where
                        // UpdateSelectionBasedOnPointerDrag extends by word or by logical line.
                        switch (clickCount)
                        {
                            case 2:
                                this.PointerSelectMode = PointerSelectMode.Word;
                                break;
                            case 3:
                                this.PointerSelectMode = PointerSelectMode.Line;
                                break;
                            default:
                                this.PointerSelectMode = PointerSelectMode.Character;
                                break;
                        }

                        // We only allow multiple clicks where shift is down, as the interactions
                        // are too complicated.
                        if (clickCount > 1 && !isShift)
                        {
                            // Two clicks select from the start of the word to its end, three from
                            // the start to the end of the logical line; each end is validated
                            // toward the outside of the selection.
                            TextPosition selectionPosition1 = position;
                            TextPosition selectionPosition2 = position;
                            if (clickCount == 2)
                            {
                                selectionPosition1 = MovePositionByWord(position, -1);
                                selectionPosition2 = MovePositionByWord(position, 1);
                            }
                            else
                            {
                                selectionPosition1 = MovePositionByLine(position, -1);
                                selectionPosition2 = MovePositionByLine(position, 1);
                            }
                            selectionPosition1 = this.Document.ValidateTextPosition(selectionPosition1, DirectionPreference.Left, this.HideSystemText, false);
                            selectionPosition2 = this.Document.ValidateTextPosition(selectionPosition2, DirectionPreference.Right, this.HideSystemText, false);

                            this.CursorInfo.Left = selectionPosition1;
                            this.CursorInfo.Right = selectionPosition2;
                            this.CursorInfo.Select = selectionPosition1;
                        }
                        else
                        {
                            this.CursorInfo.Right = this.CursorInfo.Left = this.Document.ValidateTextPosition(position, DirectionPreference.None, this.HideSystemText, false);
                            if (!isShift)
                            {
                                this.CursorInfo.Select = this.CursorInfo.Left;
                            }
                        }
                    }
                }
                this.EndPossibleCursorChange();
                ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
            }

            // Reached only after the cursor was placed. lastPointerY seeds autoscroll in
            // OnPointerScrollTimer, and IsShiftDownAtPointerDown decides how the drag moves the
            // selection.
            IsPointerPressing = true;
            IsShiftDownAtPointerDown = isShift;
            this.lastPointerY = y;
        }

        public bool IsPointerPressing { get; private set; }

        public bool IsShiftDownAtPointerDown { get; private set; }

        public PointerSelectMode PointerSelectMode { get; private set; }

        /// <summary>
        /// Ends a press. A drag that changed the cursor has its selection sides swapped back. A
        /// pending image resize is committed by rewriting the image markdown with a width suffix in
        /// percent, rounded to the nearest 5 and capped at 100, as one delete-and-insert.
        /// </summary>
        public void OnPointerUp(float x, float y)
        {
            this.IsPointerPressing = false;
            selectionHandleBeingDragged = null;
            if (didDragToAdjustSelection)
            {
                CursorInfo.SwapSelectionSide();
                didDragToAdjustSelection = false;
            }

            if (resizingState.IsResizing)
            {
                SetNeedsDisplay(resizingState.Rect);
                var sequence = resizingState.SourceHandle.TextSequence;
                string newText = sequence.Text;

                // Any existing "#$width=" suffix is cut off and the closing parenthesis restored,
                // so "![](a.png#$width=30p$)" becomes "![](a.png)" before its last character is
                // dropped and "#$width=50p$)" appended.
                int index = newText.IndexOf("#$width=", StringComparison.OrdinalIgnoreCase);
                if (index != -1)
                {
                    newText = newText.Substring(0, index) + ")";
                }
                // MaxSizeRelativeToWidth 0.8 and SizeRatio 0.6 give 0.48; times 20 plus 0.5 is
                // 10.1, truncated to 10, times 5 is 50.
                int widthPercent = (int)(Math.Min(1.0f, sequence.Image.MaxSizeRelativeToWidth * resizingState.SizeRatio) * 20 + 0.5f) * 5;
                newText = newText.Substring(0, newText.Length - 1);
                newText += string.Format("#$width={0}p$)", widthPercent);
                InsertTextReplacingRange(newText, sequence.Position, sequence.PositionEnd);

                resizingState.Clear();
            }
        }

        public void SelectAdjacentText()
        {
            this.BeginPossibleCursorChange();
            TextPosition position = this.CursorState.SelectionStart;

            // Calculate position when we go in each direction by a word.
            TextPosition pos1 = this.MovePositionByWord(position, -1);
            TextPosition pos2 = this.MovePositionByWord(position, 1);
            pos1 = this.Document.ValidateTextPosition(pos1, DirectionPreference.Left, this.HideSystemText, false);
            pos2 = this.Document.ValidateTextPosition(pos2, DirectionPreference.Right, this.HideSystemText, false);

            // Calculate another pair of positions for sequencial double clicks (of the same direction).
            TextPosition pos3 = this.MovePositionByWord(pos1, 1);
            pos3 = this.Document.ValidateTextPosition(pos3, DirectionPreference.Right, this.HideSystemText, false);
            TextPosition pos4 = this.MovePositionByWord(pos2, -1);
            pos4 = this.Document.ValidateTextPosition(pos4, DirectionPreference.Left, this.HideSystemText, false);

            this.CursorInfo.Left = pos1;
            this.CursorInfo.Right = pos2;
            this.CursorInfo.Select = pos1;

            if (position == pos3)
            {
                this.CursorInfo.Left = pos1;
                this.CursorInfo.Right = pos3;
                this.CursorInfo.Select = pos1;
            }
            else if (position == pos4)
            {
                this.CursorInfo.Left = pos4;
                this.CursorInfo.Right = pos2;
                this.CursorInfo.Select = pos4;
            }

            this.EndPossibleCursorChange();
            ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
        }

        public void OnPointerMoved(float x, float y, bool isShift, bool isControl, bool isAlt, bool isCmd, bool isScroll)
        {
            this.OnPointerMoved(x, y, this.IsPointerPressing, this.IsShiftDownAtPointerDown, this.PointerSelectMode, isShift, isControl, isAlt, isCmd, isScroll);
        }

        public void OnPointerMoved(float x,
                                    float y,
                                    Boolean isPointerPressing,
                                    Boolean isShiftDownAtPointerDown,
                                    PointerSelectMode pointerSelectMode,
                                    Boolean isShift,
                                    Boolean isControl,
                                    Boolean isAlt,
                                    Boolean isCmd,
                                    Boolean isScroll)
        {

            lastPointerX = x;
            lastPointerY = y;

            TextPosition position = this.sheetGeometry.GetTextPositionFromPoint(x, y, true);

            if (isPointerPressing)
            {
                if (resizingState.IsResizing)
                {
                    this.SetNeedsDisplay(resizingState.Rect);
                    resizingState.DragTo(x, y);
                    this.SetNeedsDisplay(resizingState.Rect);
                }
                else if (selectionHandleBeingDragged != null)
                {
                    // Keep our offset the same as when we picked up the handle.
                    this.BeginPossibleCursorChange();
                    var originalCursorRect = this.sheetGeometry.GetCursorRectFromTextPosition(position);
                    float offset = (KezaOrganizer.LineSpacing - 0.9f) * originalCursorRect.Height;
                    float heightOffset = originalCursorRect.Height / 2;
                    if (selectionHandleBeingDragged.WhichEndOfSelection == SelectionHandle.SelectionEnd.Start)
                    {
                        // Moving bottom. Keep a minimum of one character.
                        TextPosition end = KezaOrganizer.CursorState.SelectionEnd;
                        TextPosition endMinusOne = this.Document.CalculateTextPositionAtDistance(end, -1);
                        float adjustedY = KezaPreferences.SelectionDragHandles == SelectionDragHandlesStyle.BothBottom ? y - heightOffset - offset : y + heightOffset + offset;
                        position = this.sheetGeometry.GetTextPositionFromPoint(x, adjustedY, true);
                        TextPosition newStart = position;
                        if (position > endMinusOne)
                        {
                            newStart = endMinusOne;
                        }
                        KezaOrganizer.SetSelection(newStart, end, false);
                    }
                    else
                    {
                        // Moving top. Keep a minimum of one character.
                        TextPosition start = KezaOrganizer.CursorState.SelectionStart;
                        TextPosition startPlusOne = this.Document.CalculateTextPositionAtDistance(start, 1);
                        float adjustedY = y - heightOffset - offset;
                        position = this.sheetGeometry.GetTextPositionFromPoint(x, adjustedY, true);
                        TextPosition newEnd = position;
                        if (newEnd < startPlusOne)
                        {
                            newEnd = startPlusOne;
                        }
                        KezaOrganizer.SetSelection(start, newEnd, false);
                    }

                    this.EndPossibleCursorChange(true);
                }
                else
                {
                    this.BeginPossibleCursorChange();
                    if (!isShiftDownAtPointerDown)
                    {
                        this.UpdateSelectionBasedOnPointerDrag(x, y, pointerSelectMode);
                    }
                    else
                    {
                        this.CursorInfo.Right = this.CursorInfo.Left = position;
                    }
                    didDragToAdjustSelection |= this.EndPossibleCursorChange();
                }
            }
            else
            {
                SKRect r = this.KezaWrapperView.GetVisibleRect();
                if (r.Contains(x, y))
                {
                    if (!this.KezaOrganizer.AlwaysShowArrowCursor)
                    {
                        TextSequence sequence;
                        bool isNearer;
                        bool isOnItem;
                        this.sheetGeometry.GetTextPositionFromPoint(x, y, false, out sequence, out isNearer, out isOnItem);
                        if (sequence != null && isOnItem)
                        {
                            if (sequence.IsLink || sequence.IsBrainLink)
                            {
                                this.KezaWrapperView.SetCursor(CursorType.PointingHand);
                            }
                            else if (sequence.IsLinkText && (this.KezaWrapperView.UseCmdKeyToOpenLinks ? isCmd : (isControl || sequence.IsImage || this.KezaOrganizer.HideSystemText)))
                            {
                                this.KezaWrapperView.SetCursor(CursorType.PointingHand);
                            }
                            else if (sequence.IsSymbols && (sequence.Text == "-" || sequence.Text == "+"))
                            {
                                this.KezaWrapperView.SetCursor(CursorType.Arrow);
                            }
                            else
                            {
                                this.KezaWrapperView.SetCursor(CursorType.IBeam);
                            }
                        }
                        else
                        {
                            this.KezaWrapperView.SetCursor(CursorType.IBeam);
                        }

                        if (this.interactionControlsManager.GetInteractionControlFromPoint(x, y) != null)
                        {
                            this.KezaWrapperView.SetCursor(CursorType.Arrow);
                        }
                    }

                    if (!this.KezaOrganizer.DisableLineHighlightOnHover && KezaPreferences.HighlightLinesOnHover && !this.Document.IsSingleLine && !isScroll)
                    {
                        // Check if we've hovered over a different line.
                        if (lastPointerTextPosition == null || lastPointerTextPosition.LogicalLineNumber != position.LogicalLineNumber)
                        {
                            this.HighlightLogicalLine(position.LogicalLineNumber);
                        }
                    }
                }
            }

            lastPointerTextPosition = position;
        }

        private void UpdateSelectionBasedOnPointerDrag(float x, float y, PointerSelectMode pointerSelectMode)
        {
            TextPosition start = this.CursorInfo.SelectionStart;
            TextPosition end = this.CursorInfo.SelectionEnd;
            TextPosition position = this.sheetGeometry.GetTextPositionFromPoint(x, y, false);
            TextPosition oldPosition = this.CursorInfo.SelectionStart;
            if (this.CursorInfo.SelectionStart == this.CursorInfo.Select)
            {
                oldPosition = this.CursorInfo.SelectionEnd;
            }

            TextPosition newSelectPosition = position;
            if (!KezaPreferences.DisablePointerSelectModes)
            {
                switch (pointerSelectMode)
                {
                    case PointerSelectMode.Word:
                        if (position < oldPosition)
                        {
                            newSelectPosition = this.MovePositionByWord(position, -1);
                        }
                        else
                        {
                            newSelectPosition = this.MovePositionByWord(position, 1);
                        }
                        break;
                    case PointerSelectMode.Line:
                        if (position < oldPosition)
                        {
                            newSelectPosition = this.MovePositionByLine(position, -1);
                        }
                        else
                        {
                            newSelectPosition = this.MovePositionByLine(position, 1);
                        }
                        break;
                }
            }
            this.CursorInfo.Select = this.Document.ValidateTextPosition(newSelectPosition, this.CursorInfo.Select > this.CursorInfo.Right ? DirectionPreference.Right : this.CursorInfo.Select < this.CursorInfo.Left ? DirectionPreference.Left : DirectionPreference.None, this.HideSystemText);
        }

        private void CursorMoved()
        {
            this.lastCursorMoveTime = DateTime.UtcNow;
            this.isCursorHidden = false;
        }

        public float TotalHeight
        {
            get
            {
                if (this.ViewInfoCache == null)
                {
                    return 0;
                }
                return Math.Max(1, this.ViewInfoCache.TotalHeight + this.MarginTop + this.MarginBottom);
            }
        }

        public bool IsHeightChangeDueToResize
        {
            get { return this.ViewInfoCache.IsHeightChangeDueToResize; }
        }

        public DateTime PendingDocumentHeightChangedDateTime
        {
            get { return this.ViewInfoCache.PendingDocumentHeightChangedDateTime; }
            set { this.ViewInfoCache.PendingDocumentHeightChangedDateTime = value; }
        }

        private void OnPointerScrollTimer(object source, EventArgs e)
        {
            if (!this.IsPointerPressing)
            {
                return;
            }

            var visibleRect = this.KezaWrapperView.GetVisibleRect();

            const int rectSize = 1;

            if (lastPointerY + this.YOffsetFromView < visibleRect.Top)
            {
                visibleRect.Top = visibleRect.Top - KezaViewConstants.PointerScrollSpeed;
                visibleRect.Bottom = visibleRect.Top + rectSize;
                this.KezaWrapperView.EnsureVisible(visibleRect);
            }
            else if (lastPointerY + this.YOffsetFromView > visibleRect.Bottom)
            {
                visibleRect.Bottom = visibleRect.Bottom + KezaViewConstants.PointerScrollSpeed;
                visibleRect.Top = visibleRect.Bottom - rectSize;
                this.KezaWrapperView.EnsureVisible(visibleRect);
            }
        }

        public void FadeIn(int delayMillis)
        {
            if (delayMillis == 0)
            {
                SetHiddenAreaAlpha(0.0f, false);
            }
            else
            {
                isFadeInPending = true;
                KezaUtilities.ExecuteAfterDelay(delayMillis, () => {
                    SetHiddenAreaAlpha(0.0f, true);
                    isFadeInPending = false;
                });
            }
        }

        public void FadeOut(int delayMillis)
        {
            isFadeOutPending = true;
            KezaUtilities.ExecuteAfterDelay(delayMillis, () => {
                SetHiddenAreaAlpha(1.0f, true);
                isFadeOutPending = false;
            });
        }

        /**
         * True if the document is currently faded out.
         */
        public Boolean IsFadedOut
        {
            get
            {
                return hiddenAreaAlpha == 1.0f
                    && hiddenAreaDestAlpha == 1.0f
                    && !isFadeInPending;
            }
        }

        /**
         * True if the document is either faded out or fading.
         */
        public Boolean IsFadedOutOrFading
        {
            get
            {
                return hiddenAreaDestAlpha == 1.0f || isFadeOutPending;
            }
        }

        public int GetGroupsOnLine(int logicalLineNumber)
        {
            return this.ViewInfoCache.GetGroupsOnLine(logicalLineNumber);
        }

        public int TableCellPadding
        {
            get
            {
                return (int)(this.Scale * KezaViewConstants.TableCellPadding);
            }
        }

        private void SetNeedsDisplay(SKRect rect)
        {
            interactionControlsManager.ClearImageResizeControls(rect);
            this.KezaOrganizer.SetNeedsDisplay(this, rect);
        }

        /**
         * Returns the character which is closest to the specified point. The point is assumed to be somewhere inside
         * textSequence. isBefore is set to true if the point was before the halfway point of the closest character,
         * false if it's after.
         */
        public int FindCharacterClosest(TextSequence sequence, TextLine textLine, float x, out bool isBefore)
        {
            float pixel = 0;
            for (int i = 1; i < sequence.Text.Length + 1; ++i)
            {
                float newPixel = this.MeasureText(sequence, textLine, i);
                if (newPixel > x)
                {
                    float diff1 = x - pixel;
                    float diff2 = newPixel - x;
                    if (diff1 < diff2)
                    {
                        isBefore = false;
                        return i - 1;
                    }
                    else
                    {
                        isBefore = true;
                        return i;
                    }
                }
                pixel = newPixel;
            }

            isBefore = false;
            return sequence.Text.Length;
        }

        private TextPosition GetPositionAtStartOfPhysicalLine(TextPosition position)
        {
            List<AutoDisposingList<TextLine>> lineGroup = this.ViewInfoCache.GetTextLineGroups(position.LogicalLineNumber, false);
            for (int i = 0; i < lineGroup.Count; ++i)
            {
                AutoDisposingList<TextLine> visualLines = lineGroup[i];
                for (int j = 0; j < visualLines.Count; ++j)
                {
                    bool isLast = j == visualLines.Count - 1;
                    if ((isLast && visualLines[j].EndPosition >= position) || (!isLast && visualLines[j].EndPosition > position))
                    {
                        TextPosition startPosition = visualLines[j].StartPosition;
                        if (startPosition == position)
                        {
                            // This happens when we hit an end of row marker. In the view we think we're at the end of a visual line.
                            return new TextPosition(position.LogicalLineNumber, 0);
                        }
                        return startPosition;
                    }
                }
            }

            return lineGroup[lineGroup.Count - 1][lineGroup[lineGroup.Count - 1].Count - 1].StartPosition;
        }

        private TextPosition GetPositionAtEndOfPhysicalLine(TextPosition position)
        {
            List<AutoDisposingList<TextLine>> lineGroup = this.ViewInfoCache.GetTextLineGroups(position.LogicalLineNumber, false);
            for (int i = 0; i < lineGroup.Count; ++i)
            {
                AutoDisposingList<TextLine> visualLines = lineGroup[i];
                for (int j = 0; j < visualLines.Count; ++j)
                {
                    bool isLast = j == visualLines.Count - 1;
                    if (isLast && visualLines[j].EndPosition >= position || !isLast && visualLines[j].EndPosition > position)
                    {
                        TextPosition endPosition = isLast ? visualLines[j].EndPosition : TextPosition.FromPosition(visualLines[j].EndPosition, -1);
                        if (endPosition == position)
                        {
                            // This happens when we hit an end of row marker. In the view we think we're at the start of a visual line.
                            return new TextPosition(position.LogicalLineNumber, this.Document.GetLogicalLine(position.LogicalLineNumber, false).Length);
                        }
                        return endPosition;
                    }
                }
            }

            return lineGroup[lineGroup.Count - 1][lineGroup[lineGroup.Count - 1].Count - 1].EndPosition;
        }

        private TextPosition MovePositionByLine(TextPosition position, int delta)
        {
            if (delta != 1 && delta != -1)
            {
                throw new Exception($"Invalid delta");
            }

            if (delta == 1)
            {
                string adjLine = this.Document.GetLogicalLine(position.LogicalLineNumber, false);
                if (position.Offset == adjLine.Length)
                {
                    // At end of line, go to next one if we can.
                    if (position.LogicalLineNumber == this.Document.LineCount - 1)
                    {
                        return position;
                    }
                    else
                    {
                        adjLine = this.Document.GetLogicalLine(position.LogicalLineNumber + 1, false);
                        return new TextPosition(position.LogicalLineNumber + 1, adjLine.Length);
                    }
                }
                else
                {
                    return new TextPosition(position.LogicalLineNumber, adjLine.Length);
                }
            }
            else
            {
                if (position.Offset == 0)
                {
                    if (position.LogicalLineNumber == 0)
                    {
                        return position;
                    }
                    return new TextPosition(position.LogicalLineNumber - 1, 0);
                }
                return new TextPosition(position.LogicalLineNumber, 0);
            }
        }

        private TextPosition MovePositionByWord(TextPosition position, int delta)
        {
            if (delta != 1 && delta != -1)
            {
                throw new Exception($"Invalid delta");
            }

            string logicalLine = this.Document.GetLogicalLine(position.LogicalLineNumber, false);

            if (delta == 1)
            {
                // Move right.

                if (position.Offset == logicalLine.Length)
                {
                    // At end of line.
                    if (position.LogicalLineNumber == this.Document.LineCount - 1)
                    {
                        // At end of document.
                        return position;
                    }
                    // Go to the next line.
                    return new TextPosition(position.LogicalLineNumber + 1, 0);
                }

                int currentPosition = position.Offset;
                WordBreaker.Instance.GetLeftRightCharacters(logicalLine, currentPosition, out char left, out char right);
                if (WordBreaker.Instance.IsWordCharacter(left) && !WordBreaker.Instance.IsWordCharacter(right))
                {
                    // Move from the end of a word.
                    ++currentPosition;
                }

                while (true)
                {
                    WordBreaker.Instance.GetLeftRightCharacters(logicalLine, currentPosition, out left, out right);
                    if (WordBreaker.Instance.IsWordCharacter(left) || currentPosition == logicalLine.Length)
                    {
                        // Inside a word now.
                        break;
                    }
                    ++currentPosition;
                }

                while (true)
                {
                    WordBreaker.Instance.GetLeftRightCharacters(logicalLine, currentPosition, out left, out right);
                    if (!WordBreaker.Instance.IsWordCharacter(right) || currentPosition == logicalLine.Length)
                    {
                        // Now at end of word.
                        if (KezaPreferences.MoveRightByWordIncludesSpace)
                        {
                            while (true)
                            {
                                WordBreaker.Instance.GetLeftRightCharacters(logicalLine, currentPosition, out left, out right);
                                if (WordBreaker.Instance.IsWordCharacter(right) || currentPosition == logicalLine.Length)
                                {
                                    // Move to start of word.
                                    break;
                                }
                                ++currentPosition;
                            }
                        }
                        break;
                    }
                    ++currentPosition;
                }

                return new TextPosition(position.LogicalLineNumber, currentPosition);
            }
            else
            {
                // Move left.

                if (position.Offset == 0)
                {
                    // At start of line.
                    if (position.LogicalLineNumber == 0)
                    {
                        // At start of document.
                        return position;
                    }
                    // Go to the previous line.
                    string prevLogicalLine = this.Document.GetLogicalLine(position.LogicalLineNumber - 1, false);
                    return new TextPosition(position.LogicalLineNumber - 1, prevLogicalLine.Length);
                }

                int currentPosition = position.Offset;
                WordBreaker.Instance.GetLeftRightCharacters(logicalLine, currentPosition, out char left, out char right);
                if (WordBreaker.Instance.IsWordCharacter(right) && !WordBreaker.Instance.IsWordCharacter(left))
                {
                    // Move from the start of a word.
                    --currentPosition;
                }

                while (true)
                {
                    WordBreaker.Instance.GetLeftRightCharacters(logicalLine, currentPosition, out left, out right);
                    if (WordBreaker.Instance.IsWordCharacter(right) || currentPosition == 0)
                    {
                        // Now at end of word.
                        break;
                    }
                    --currentPosition;
                }

                while (true)
                {
                    WordBreaker.Instance.GetLeftRightCharacters(logicalLine, currentPosition, out left, out right);
                    if (!WordBreaker.Instance.IsWordCharacter(left) || currentPosition == 0)
                    {
                        // Now at start of word.
                        break;
                    }
                    --currentPosition;
                }

                return new TextPosition(position.LogicalLineNumber, currentPosition);
            }
        }

        private int GetColumnNumber(int[] colStartIndexes, int index)
        {
            int column = -1;
            int lastColIndex = colStartIndexes.Length - 1;
            // This is a cheap search. But in the real world there are usually less than 10 columns.
            for (int i = 0; i < lastColIndex; ++i)
            {
                if (index >= colStartIndexes[i] && index < colStartIndexes[i + 1])
                {
                    column = i;
                    break;
                }
            }

            if (column == -1)
            {
                // Cursor is outside a cell.
                if (index == 0)
                {
                    // Off the left.
                    column = -1;
                }
                else
                {
                    // Off the right.
                    column = lastColIndex;
                }
            }

            return column;
        }

        private TextPosition MovePositionByTableCell(TextPosition position, int delta)
        {
            // Find out which column we're in.
            if (delta != 1 && delta != -1)
            {
                throw new Exception($"Invalid delta");
            }

            if (!this.Document.IsTable(position.LogicalLineNumber))
            {
                throw new Exception($"Attempt to move by cell outside of a table");
            }

            int[] colStartIndexes = MarkdownParseUtilities.GetColumnIndexesFromTableLine(this.Document.GetLogicalLine(position.LogicalLineNumber, false));

            int column = this.GetColumnNumber(colStartIndexes, position.Offset);
            int newLogicalLineNumber = position.LogicalLineNumber;

            int columnAfterMoving = column + delta;
            if (columnAfterMoving < 0 || columnAfterMoving >= colStartIndexes.Length - 1)
            {
                // Need to move to another logical line.
                newLogicalLineNumber += delta;
                if (!this.Document.IsTable(newLogicalLineNumber))
                {
                    return position;
                }

                colStartIndexes = MarkdownParseUtilities.GetColumnIndexesFromTableLine(this.Document.GetLogicalLine(newLogicalLineNumber, false));
                if (delta == -1)
                {
                    columnAfterMoving = colStartIndexes.Length - 2;
                }
                else
                {
                    columnAfterMoving = 0;
                }
            }

            return new TextPosition(newLogicalLineNumber, colStartIndexes[columnAfterMoving]);
        }

        internal void SetTopLevelStyle(ParagraphType paragraphType)
        {
            if (paragraphType == ParagraphType.HR)
            {
                // This is the only style-format that would make sense on a blank line.
                return;
            }
            this.StartGroupingActions();
            bool skipEmptyLines = CursorInfo.SelectionStart.LogicalLineNumber != CursorInfo.SelectionEnd.LogicalLineNumber && paragraphType >= ParagraphType.Heading1 && paragraphType <= ParagraphType.Heading6;
            for (int i = this.CursorInfo.SelectionStart.LogicalLineNumber; i <= this.CursorInfo.SelectionEnd.LogicalLineNumber; ++i)
            {
                if (!skipEmptyLines || this.Document.GetLogicalLine(i, false).Length != 0)
                {
                    this.Document.SetTopLevelStyle(paragraphType, i, this.CursorState);
                }
            }
            this.StopGroupingActions();
        }

        public void ApplyColorToSelection(SKColor color)
        {
            this.ApplyAttributeToRange(this.CursorInfo.SelectionStart, this.CursorInfo.SelectionEnd, "style", "color", $"#{color.ToString().Substring(3)}");
        }

        public void ApplyBackgroundColorToSelection(SKColor color)
        {
            this.ApplyAttributeToRange(this.CursorInfo.SelectionStart, this.CursorInfo.SelectionEnd, "style", "background-color", $"#{color.ToString().Substring(3)}");
        }

        public void ApplyFontFamilyToSelection(string fontFamily)
        {
            this.ApplyAttributeToRange(this.CursorInfo.SelectionStart, this.CursorInfo.SelectionEnd, "style", "font-family", fontFamily);
        }

        public void ApplyFontSizeToSelection(string fontSize)
        {
            this.ApplyAttributeToRange(this.CursorInfo.SelectionStart, this.CursorInfo.SelectionEnd, "style", "font-size", fontSize);
        }

        public void RemoveColorFromSelection()
        {
            this.ApplyAttributeToRange(this.CursorInfo.SelectionStart, this.CursorInfo.SelectionEnd, "style", "color", null);
        }

        public void RemoveBackgroundColorFromSelection()
        {
            this.ApplyAttributeToRange(this.CursorInfo.SelectionStart, this.CursorInfo.SelectionEnd, "style", "background-color", null);
        }

        public void RemoveFontFamilyFromSelection()
        {
            this.ApplyAttributeToRange(this.CursorInfo.SelectionStart, this.CursorInfo.SelectionEnd, "style", "font-family", null);
        }

        public void RemoveFontSizeFromSelection()
        {
            this.ApplyAttributeToRange(this.CursorInfo.SelectionStart, this.CursorInfo.SelectionEnd, "style", "font-size", null);
        }

        private void ApplyAttributeToRange(TextPosition start, TextPosition end, string attribute, string key, string value, bool isRecursive = false)
        {
            if (start.LogicalLineNumber < end.LogicalLineNumber)
            {
                this.StartGroupingActions();
                ApplyAttributeToRange(start, new TextPosition(start.LogicalLineNumber, this.Document.GetLogicalLine(start.LogicalLineNumber, false).Length), attribute, key, value, true);
                for (int i = start.LogicalLineNumber + 1; i <= end.LogicalLineNumber - 1; ++i)
                {
                    ApplyAttributeToRange(new TextPosition(i, 0), new TextPosition(i, this.Document.GetLogicalLine(i, false).Length), attribute, key, value, true);
                }
                ApplyAttributeToRange(new TextPosition(end.LogicalLineNumber, 0), end, attribute, key, value, true);
                this.StopGroupingActions();
                return;
            }

            if (isRecursive && start == end)
            {
                return;
            }

            this.StartGroupingActions();
            string adjLogicalLine = this.Document.GetLogicalLine(start.LogicalLineNumber, false);

            if (start == end)
            {
                start = new TextPosition(start.LogicalLineNumber, 0);
                end = new TextPosition(start.LogicalLineNumber, adjLogicalLine.Length);
            }

            bool insertSpan = start != end && (start.Offset != 0 || end.Offset != adjLogicalLine.Length);
            if (insertSpan)
            {
                // Adjust the selection to not overlap any start or end attribute tags.
                MatchCollection matches = MarkdownParseUtilities.AttributesRx.Matches(adjLogicalLine);
                bool foundOne = true;
                while (foundOne)
                {
                    foundOne = false;
                    foreach (Match match in matches)
                    {
                        if (match.Index + match.Length == start.Offset)
                        {
                            // New selection start is end of a tag.
                            start = new TextPosition(start.LogicalLineNumber, match.Index);
                            foundOne = true;
                        }
                        if (match.Index == end.Offset)
                        {
                            // New selection end is start of a tag.
                            end = new TextPosition(end.LogicalLineNumber, match.Index + match.Length);
                            foundOne = true;
                        }
                    }
                }

                // If the range is already surrounded by span tags, don't insert another span.
                bool isSurroundingSpanStart = (MarkdownParseUtilities.ContainsAt(adjLogicalLine, MarkdownParseUtilities.SpanStartTag, start.Offset) ||
                                                MarkdownParseUtilities.ContainsAt(adjLogicalLine, MarkdownParseUtilities.SpanStartTag, start.Offset - 1) ||
                                                MarkdownParseUtilities.ContainsAt(adjLogicalLine, MarkdownParseUtilities.SpanStartTag, start.Offset - 2));
                bool isSurroundingSpanEnd = (MarkdownParseUtilities.ContainsAt(adjLogicalLine, MarkdownParseUtilities.SpanEndTag, end.Offset) ||
                                                MarkdownParseUtilities.ContainsAt(adjLogicalLine, MarkdownParseUtilities.SpanEndTag, end.Offset - 1) ||
                                                MarkdownParseUtilities.ContainsAt(adjLogicalLine, MarkdownParseUtilities.SpanEndTag, end.Offset - 2));
                if (isSurroundingSpanStart && isSurroundingSpanEnd)
                {
                    insertSpan = false;
                }
            }

            if (insertSpan)
            {
                // We're going to insert the start tag using the existing start/end positions, which will accidentally move both positions to after the tag. We'll deal with that.
                this.Document.InsertText(start, MarkdownParseUtilities.SpanStartTag, this.CursorState);
                end = end.AdjustForInsertion(start, MarkdownParseUtilities.SpanStartTag);
                start = start.AdjustForInsertion(start, MarkdownParseUtilities.SpanStartTag);
                this.Document.InsertText(end, MarkdownParseUtilities.SpanEndTag, this.CursorState);
                // We don't need to adjust end after inserting end tag.
            }

            adjLogicalLine = this.Document.GetLogicalLine(start.LogicalLineNumber, false);
            AttributesTag attributesTag = MarkdownParseUtilities.GetAttributesTag(adjLogicalLine.Substring(start.Offset, end.Offset - start.Offset), out int index, out int length);
            if (attributesTag == null)
            {
                attributesTag = new AttributesTag();
            }
            else
            {
                // There are existing attributes. Remove them all.
                AttributesTag cur = attributesTag;
                while (cur != null)
                {
                    TextPosition adjStart = TextPosition.FromPosition(start, index);
                    this.Document.DeleteText(adjStart, length, this.CursorState);
                    end = end.AdjustForDeletion(adjStart, length);
                    adjLogicalLine = this.Document.GetLogicalLine(start.LogicalLineNumber, false);
                    cur = MarkdownParseUtilities.GetAttributesTag(adjLogicalLine.Substring(start.Offset, end.Offset - start.Offset), out index, out length);
                }
            }

            attributesTag.SetPropertyValue(attribute, key, value);
            string attributesTagText = attributesTag.ToString();
            if (attributesTagText.Length != 0)
            {
                this.Document.InsertText(end, attributesTagText, this.CursorState);
            }

            this.StopGroupingActions();
        }

        public void ApplyFormattingToSelection(ToggleFormatFlagType flagType)
        {
            this.StartGroupingActions();
            if (!this.CursorInfo.SelectionExists && this.Document.IsMidWord(this.CursorInfo.Left))
            {
                TextPosition startWord = this.MovePositionByWord(this.CursorInfo.Left, -1);
                TextPosition endWord = this.MovePositionByWord(this.CursorInfo.Left, 1);
                int relativeOffsetFromStart = this.CursorInfo.Left.Offset - startWord.Offset;
                this.Document.ApplyFormatting(flagType, startWord, endWord, out TextPosition newWordStart, out TextPosition _, ActionSource.User, this.CursorState);
                this.CursorInfo.Right = this.CursorInfo.Select = this.CursorInfo.Left = TextPosition.FromPosition(newWordStart, relativeOffsetFromStart);
            }
            else
            {
                this.Document.ApplyFormatting(flagType, this.CursorInfo.SelectionStart, this.CursorInfo.SelectionEnd, out TextPosition newSelectionStart, out TextPosition newSelectionEnd, ActionSource.User, this.CursorState);
                // Restore the "mark" to the expanded selection.
                bool areTextPositionsDifferent = this.CursorInfo.Left != CursorInfo.Right;
                if (this.CursorInfo.SelectionStart == this.CursorInfo.Left)
                {
                    this.CursorInfo.Left = newSelectionStart;
                    this.CursorInfo.Select = newSelectionEnd;
                    if (areTextPositionsDifferent)
                    {
                        this.CursorInfo.Right = newSelectionEnd;
                    }
                    else
                    {
                        this.CursorInfo.Right = newSelectionStart;
                    }
                }
                else
                {
                    this.CursorInfo.Select = newSelectionStart;
                    this.CursorInfo.Right = newSelectionEnd;
                    if (areTextPositionsDifferent) { 
                        this.CursorInfo.Left = newSelectionStart;
                    }
                    else
                    {
                        this.CursorInfo.Left = newSelectionEnd;
                    }
                }
            }

            this.StopGroupingActions();
        }

        public void RemoveFormattingFromSelection()
        {
            this.RemoveFormatting(this.CursorState.SelectionStart, this.CursorState.SelectionEnd);
        }

        public void RemoveFormatting(TextPosition start, TextPosition end)
        {
            this.StartGroupingActions();
            int startLine = start.LogicalLineNumber;
            int endLine = end.LogicalLineNumber;

            if (start == end)
            {
                start = new TextPosition(startLine, 0);
                end = new TextPosition(startLine, this.Document.GetLogicalLine(startLine, false).Length);
            }

            for (int i = startLine; i <= endLine; ++i)
            {
                List<AutoDisposingList<TextLine>> visualLineGroup = GetTextLineGroups(i, false, true);
                int offset = 0;
                foreach (AutoDisposingList<TextLine> visualLines in visualLineGroup)
                {
                    foreach (TextLine textLine in visualLines)
                    {
                        foreach (TextSequence sequence in textLine.GetTextSequences())
                        {
                            if (sequence.Text.Length > 0 &&
                                (sequence.PositionEnd > start &&
                                 sequence.Position < end))
                            {
                                if (sequence.IsSystem || sequence.IsSymbols || sequence.IsHorizonalRule || sequence.IsBrainLink || sequence.IsLink)
                                {
                                    int length = sequence.Text.Length;
                                    if (sequence.IsSymbols && length == 1 && sequence.Position.Offset == 0)
                                    {
                                        // Special case where we want to delete the trailing space of a list item.
                                        ++length;
                                    }

                                    this.Document.DeleteText(TextPosition.FromPosition(sequence.Position, -offset), length, this.CursorState);
                                    offset += length;
                                }
                            }
                        }
                    }
                }
            }
            this.StopGroupingActions();
        }

        public void MoveCursor(TextPosition position, bool extendSelection, bool triggerScroll)
        {
            this.BeginPossibleCursorChange();

            TextPosition validated = this.Document.ValidateTextPosition(position, DirectionPreference.None, this.HideSystemText, false);

            // If not extending selection, drop left, select, right all to the cursor position.
            if (!extendSelection)
            {
                this.CursorInfo.Select = validated;
            }

            // Always set left and right.
            this.CursorInfo.Left = this.CursorInfo.Right = validated;

            if (triggerScroll)
            {
                this.MaybeScrollBasedOnCursorLocation();
            }

            this.EndPossibleCursorChange();
        }

        public TextPosition GetTextPositionAfterMoveCursorCommand(MoveCursorCommand command, TextPosition startPosition)
        {
            TextPosition result = startPosition;

            bool isLeftward = leftwardMoveCursorCommands.Contains(command);
            bool isRightward = rightwardMoveCursorCommands.Contains(command);
            bool isUpward = upwardMoveCursorCommands.Contains(command);

            SKRect cursorRect = this.sheetGeometry.GetCursorRectFromTextPosition(startPosition);
            SKPoint cursorPoint = new SKPoint(cursorRect.MidX, cursorRect.MidY);
            float x = isLeftward || isUpward ? ExtraCursorInfo.idealCursorXLeft : ExtraCursorInfo.idealCursorXRight;
            int visibleRectHeight = (int)this.KezaWrapperView.GetVisibleRect().Height - this.NormalRowHeight * 2;

            DirectionPreference validateDirection;

            switch (command)
            {
                case MoveCursorCommand.LeftCharacter:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    result = TextPosition.FromPosition(result, -1);
                    break;
                case MoveCursorCommand.LeftWord:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    result = this.MovePositionByWord(result, -1);
                    break;
                case MoveCursorCommand.StartOfLine:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    result = GetPositionAtStartOfPhysicalLine(result);
                    if (result.Offset == 0)
                    {
                        // This is the start of a logical line.
                        string adjLine = this.Document.GetLogicalLine(result.LogicalLineNumber, false);
                        int paragraphPrefixLength = this.Document.IsText ? 0 : MarkdownParseUtilities.GetParagraphPrefixLength(adjLine);

                        // Skip the prefix if we were already at the start of the line or past the prefix.
                        if (paragraphPrefixLength > 0)
                        {
                            if (startPosition == result)
                            {
                                result = new TextPosition(result.LogicalLineNumber, paragraphPrefixLength);
                            }
                            else if (startPosition.Offset > paragraphPrefixLength)
                            {
                                result = new TextPosition(result.LogicalLineNumber, paragraphPrefixLength);
                            }
                        }
                        else if (!KezaPreferences.AllowCursorLeftOfTabs)
                        {
                            int tabCount = MarkdownParseUtilities.GetTabCount(adjLine);
                            if (tabCount > result.Offset)
                            {
                                result = new TextPosition(result.LogicalLineNumber, tabCount);
                            }
                        }
                    }
                    break;
                case MoveCursorCommand.RightCharacter:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    result = TextPosition.FromPosition(result, 1);
                    break;
                case MoveCursorCommand.RightWord:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    result = this.MovePositionByWord(result, 1);
                    break;
                case MoveCursorCommand.EndOfLine:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    result = GetPositionAtEndOfPhysicalLine(result);
                    break;
                case MoveCursorCommand.UpLine:
                case MoveCursorCommand.UpPage:
                    {
                        float yOffset;
                        if (command == MoveCursorCommand.UpLine)
                        {
                            yOffset = this.NormalRowHeight;
                        }
                        else // MoveCursorCommand.UpPage
                        {
                            yOffset = visibleRectHeight;
                        }
                        result = this.sheetGeometry.GetTextPositionFromPoint(x, cursorPoint.Y - yOffset, false);
                        while (result == startPosition && yOffset < 1000.0f)
                        {
                            // Keep going until we've actually moved.
                            yOffset += 10.0f;
                            result = this.sheetGeometry.GetTextPositionFromPoint(x, cursorPoint.Y - yOffset, false);
                        }
                        if (result == startPosition && startPosition.LogicalLineNumber == 0)
                        {
                            ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                            result = this.Document.StartOfDocumentPosition;
                        }
                        break;
                    }
                case MoveCursorCommand.DownLine:
                case MoveCursorCommand.DownPage:
                    {
                        float yOffset;
                        if (command == MoveCursorCommand.DownLine)
                        {
                            yOffset = this.NormalRowHeight * 0.5f;
                        }
                        else // MoveCursorCommand.DownPage
                        {
                            yOffset = visibleRectHeight;
                        }
                        result = this.sheetGeometry.GetTextPositionFromPoint(x, cursorPoint.Y + yOffset, false);
                        while (result == startPosition && yOffset < 1000.0f)
                        {
                            // Keep going until we've actually moved.
                            yOffset += 10.0f;
                            result = this.sheetGeometry.GetTextPositionFromPoint(x, cursorPoint.Y + yOffset, false);
                        }
                        if (result == startPosition && startPosition.LogicalLineNumber >= this.Document.LineCount - 1)
                        {
                            ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                            result = new TextPosition(this.Document.LineCount - 1, this.Document.GetLogicalLine(this.Document.LineCount - 1, false).Length);
                        }
                        break;
                    }
                case MoveCursorCommand.UpParagraph:
                    result = MovePositionByLine(result, -1);
                    break;
                case MoveCursorCommand.DownParagraph:
                    result = MovePositionByLine(result, 1);
                    break;
                case MoveCursorCommand.StartOfDocument:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    result = this.Document.StartOfDocumentPosition;
                    break;
                case MoveCursorCommand.EndOfDocument:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    result = this.Document.EndOfDocumentPosition;
                    break;
                case MoveCursorCommand.NextTableCell:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    result = this.MovePositionByTableCell(result, 1);
                    break;
                case MoveCursorCommand.PreviousTableCell:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    result = this.MovePositionByTableCell(result, -1);
                    break;
            }

            if (isLeftward)
            {
                validateDirection = DirectionPreference.Left;
            }
            else if (isRightward)
            {
                validateDirection = DirectionPreference.Right;
            }
            else
            {
                validateDirection = DirectionPreference.None;
            }

            result = this.Document.ValidateTextPosition(result, validateDirection, this.HideSystemText);

            return result;
        }

        public void MoveCursor(MoveCursorCommand command, bool extendSelection, bool triggerScroll)
        {
            this.BeginPossibleCursorChange();

            bool isLeftward = leftwardMoveCursorCommands.Contains(command);
            bool isRightward = rightwardMoveCursorCommands.Contains(command);
            bool isUpward = upwardMoveCursorCommands.Contains(command);

            // Calculate text position.
            TextPosition newPosition = GetTextPositionAfterMoveCursorCommand(command, (isLeftward || isUpward) ? this.CursorInfo.Left : this.CursorInfo.Right);
            
            // Figure out where the selection should go.
            if (!extendSelection)
            {
                this.CursorInfo.Select = newPosition;
            }
            else
            {
                // We're extending the selection.
                if (this.CursorInfo.Left != this.CursorInfo.Right)
                {
                    if (isLeftward || isUpward)
                    {
                        this.CursorInfo.Select = this.CursorInfo.Select > this.CursorInfo.Right ? this.CursorInfo.Select : this.CursorInfo.Right;
                    }
                    else
                    {
                        this.CursorInfo.Select = this.CursorInfo.Select < this.CursorInfo.Left ? this.CursorInfo.Select : this.CursorInfo.Left;
                    }
                }
            }

            // Overwrite both ends, and we're done with a selection change!
            this.CursorInfo.Left = this.CursorInfo.Right = newPosition;
            if (triggerScroll)
            {
                this.MaybeScrollBasedOnCursorLocation();
            }

            this.EndPossibleCursorChange();
        }

        private bool wasTextModifiedDuringCursorStateChange;
        private CursorState savedCursorState;
        private void BeginPossibleCursorChange()
        {
            this.savedCursorState = this.CursorState;
            this.wasTextModifiedDuringCursorStateChange = false;
        }

        internal void CursorStateChanged(CursorState oldCursorState, bool wasTextModifiedDuringCursorStateChange)
        {
            this.CursorMoved();
            if (KezaPreferences.SelectionDragHandles != SelectionDragHandlesStyle.None)
            {
                this.interactionControlsManager.ClearAllSelectionHandleControls();
                if (this.CursorInfo.SelectionExists)
                {
                    SKRect startRect = this.KezaOrganizer.GetCursorRectFromTextPosition(this.KezaOrganizer.CursorState.SelectionStart);
                    SKRect endRect = this.KezaOrganizer.GetCursorRectFromTextPosition(this.KezaOrganizer.CursorState.SelectionEnd);
                    if (KezaPreferences.SelectionDragHandles == SelectionDragHandlesStyle.TopAndBottom)
                    {
                        this.interactionControlsManager.CreateSelectionHandle(startRect, SelectionHandle.SelectionEnd.Start, KezaPreferences.SelectionDragHandles);
                    }
                    else
                    {
                        // I.e., BothTop, BothBottom.
                        this.interactionControlsManager.CreateSelectionHandle(startRect, SelectionHandle.SelectionEnd.Start, KezaPreferences.SelectionDragHandles);
                    }
                    this.interactionControlsManager.CreateSelectionHandle(endRect, SelectionHandle.SelectionEnd.End, KezaPreferences.SelectionDragHandles);
                }
            }

            if (!wasTextModifiedDuringCursorStateChange)
            {
                if (this.CursorInfo.SelectionExists && oldCursorState.SelectionExists)
                {
                    TextPosition oldSelectionStart = oldCursorState.SelectionStart;
                    TextPosition oldSelectionEnd = oldCursorState.SelectionEnd;
                    TextPosition newSelectionStart = this.CursorInfo.SelectionStart;
                    TextPosition newSelectionEnd = this.CursorInfo.SelectionEnd;

                    // If the start of the selections are different.
                    if (oldSelectionStart != newSelectionStart)
                    {
                        int startLine, endLine;
                        if (oldSelectionStart < newSelectionStart)
                        {
                            startLine = oldSelectionStart.LogicalLineNumber;
                            endLine = newSelectionStart.LogicalLineNumber;
                        }
                        else
                        {
                            startLine = newSelectionStart.LogicalLineNumber;
                            endLine = oldSelectionStart.LogicalLineNumber;
                        }
                        SetNeedsDisplay(new SKRect(this.XOffset, this.ViewInfoCache.GetLineY(startLine) + YOffset, viewWidth + XOffset, this.ViewInfoCache.GetLineBottom(endLine) + NormalRowHeight + YOffset));
                    }

                    // If the end of the selections are different.
                    if (oldSelectionEnd != newSelectionEnd)
                    {
                        int startLine, endLine;
                        if (oldSelectionEnd < newSelectionEnd)
                        {
                            startLine = oldSelectionEnd.LogicalLineNumber;
                            endLine = newSelectionEnd.LogicalLineNumber;
                        }
                        else
                        {
                            startLine = newSelectionEnd.LogicalLineNumber;
                            endLine = oldSelectionEnd.LogicalLineNumber;
                        }
                        SetNeedsDisplay(new SKRect(this.XOffset, this.ViewInfoCache.GetLineY(startLine) + YOffset, viewWidth + XOffset, this.ViewInfoCache.GetLineBottom(endLine) + NormalRowHeight + YOffset));
                    }
                }
                else
                {
                    if (this.CursorInfo.SelectionExists)
                    {
                        SetNeedsDisplay(new SKRect(this.XOffset, this.ViewInfoCache.GetLineY(this.CursorInfo.SelectionStart.LogicalLineNumber) + YOffset, viewWidth + XOffset, this.ViewInfoCache.GetLineBottom(this.CursorInfo.SelectionEnd.LogicalLineNumber) + NormalRowHeight + YOffset));
                    }
                    else
                    {
                        SetNeedsDisplay(this.GetCursorRectFromTextPosition(this.CursorInfo.Left));
                    }

                    if (oldCursorState.SelectionExists)
                    {
                        SetNeedsDisplay(new SKRect(this.XOffset, this.ViewInfoCache.GetLineY(oldCursorState.SelectionStart.LogicalLineNumber) + YOffset, viewWidth + XOffset, this.ViewInfoCache.GetLineBottom(oldCursorState.SelectionEnd.LogicalLineNumber) + NormalRowHeight + YOffset));
                    }
                    else
                    {
                        SetNeedsDisplay(this.GetCursorRectFromTextPosition(oldCursorState.Left));
                    }
                }
            }
        }

        private bool EndPossibleCursorChange(bool skipAnimation = false)
        {
            if (this.CursorState != this.savedCursorState)
            {
                this.AnimateCursorTo(this.CursorState, skipAnimation, false);
                this.CursorStateChanged(this.savedCursorState, wasTextModifiedDuringCursorStateChange);
                KezaOrganizer.CursorStateChanged(this, this.savedCursorState, wasTextModifiedDuringCursorStateChange);
                return true;
            }
            return false;
        }

        private void StartGroupingActions()
        {
            this.Document.StartGroupingActions(this.CursorState);
        }

        private void StopGroupingActions()
        {
            this.Document.StopGroupingActions(this.CursorState);
        }

        private void SetHiddenAreaAlpha(float alpha, bool animate)
        {
            if (animate)
            {
                this.hiddenAreaSrcAlpha = this.hiddenAreaAlpha;
                this.hiddenAreaDestAlpha = alpha;
                TimeSpan delta = TimeSpan.FromMilliseconds(KezaViewConstants.FadeTime);
                this.hiddenAreaAlphaStartTime = DateTime.UtcNow;
                this.hiddenAreaAlphaEndTime = this.hiddenAreaAlphaStartTime + delta;
            }
            else
            {
                this.hiddenAreaSrcAlpha = this.hiddenAreaDestAlpha = this.hiddenAreaAlpha = alpha;
                this.hiddenAreaAlphaStartTime = this.hiddenAreaAlphaEndTime = DateTime.UtcNow;
                this.faderRect = this.GetFaderRect();
                this.SetNeedsDisplay(this.faderRect);
            }
        }

        private SKRect GetFaderRect()
        {
            this.faderRect = this.KezaWrapperView.GetVisibleRect();
            faderRect.Top -= YOffsetFromView;
            faderRect.Bottom -= YOffsetFromView;
            faderRect.Top -= KezaViewConstants.MaxCanvasHeight;
            faderRect.Bottom += KezaViewConstants.MaxCanvasHeight;
            return this.faderRect;
        }

        private void UpdateToNewArea(SKRect oldRect, SKRect newRect)
        {
            var oldToNewExtras = MathHelper.Subtract(oldRect, newRect);
            var newExtras = MathHelper.Subtract(newRect, oldRect);
            newExtras.AddRange(oldToNewExtras);
            foreach (SKRect rect in newExtras)
            {
                SetNeedsDisplay(rect);
            }
        }

        private void AnimateCursorTo(CursorState destState, bool skipAnimation, bool isInsert)
        {
            bool isAnimationStarted = false;
            if (!aniCursorRect.IsEmpty && !skipAnimation && KezaPreferences.AnimateCursorMovement)
            {
                // A cursor that is still animating shows no trail for this move.
                bool wasAlreadyAnimating = destAniCursorRect != aniCursorRect;
                srcAniCursorRect = destAniCursorRect; // We might not actually move anywhere.
                destAniCursorRect = GetAniRect(destState);
                if (srcAniCursorRect != destAniCursorRect)
                {
                    float distance = MathHelper.GetRectDistance(srcAniCursorRect, destAniCursorRect);
                    if (distance < KezaViewConstants.MinCursorDistanceToSkipAnimation)
                    {
                        TimeSpan duration;
                        if (distance > KezaViewConstants.MinCursorDistanceForLongAnimation)
                        {
                            duration = TimeSpan.FromMilliseconds(KezaViewConstants.AniCursorTimeLong);
                        }
                        else if (distance > KezaViewConstants.MinCursorDistanceForMediumAnimation)
                        {
                            duration = TimeSpan.FromMilliseconds(KezaViewConstants.AniCursorTimeMedium);
                        }
                        else
                        {
                            duration = TimeSpan.FromMilliseconds(KezaViewConstants.AniCursorTimeShort);
                        }
                        this.startAniCursorTime = DateTime.UtcNow;
                        this.endAniCursorTime = this.startAniCursorTime + duration;
                        this.showCursorTrail = KezaPreferences.ShowCursorTrail && distance > KezaViewConstants.MinCursorDistanceToShowTrail && !wasAlreadyAnimating;
                        this.blockOutAppearingCharacter = isInsert && srcAniCursorRect.Right < destAniCursorRect.Right && srcAniCursorRect.MidY > destAniCursorRect.Top && srcAniCursorRect.MidY < destAniCursorRect.Bottom;
                        inflateCursorTrailWidth = 0.0f;
                        inflateCursorTrailHeight = 0.0f;
                        if (MathHelper.GetRectAbsSlope(srcAniCursorRect, destAniCursorRect) < 1.5)
                        {
                            // If we're "vertical" then we should expand the cursor horizontally along the way.
                            inflateCursorTrailWidth = Math.Abs(srcAniCursorRect.Left - destAniCursorRect.Left) / 100.0f;
                        }
                        else
                        {
                            // If we're "horizontal" then we should expand the cursor vertically along the way.
                            inflateCursorTrailHeight = Math.Abs(srcAniCursorRect.Top - destAniCursorRect.Top) / 30.0f;
                        }
                        isAnimationStarted = true;
                    }
                    else
                    {
                        this.HighlightCursorLocation();
                    }
                }
            }
            if (!isAnimationStarted)
            {
                this.srcAniCursorRect = this.destAniCursorRect = this.aniCursorRect = GetAniRect(destState);
                this.startAniCursorTime = this.endAniCursorTime = DateTime.UtcNow;
            }
        }


        public void HighlightLogicalLine(int logicalLine)
        {
            if (IsLineHighlightShowing)
            {
                SetNeedsDisplay(GetLineHighlightRect(highlightLogicalLineNumber));
            }
            highlightLogicalLineNumber = logicalLine;
            highlightLineTime = DateTime.UtcNow;
            highlightLineRedrawTime = DateTime.MinValue;
        }

        public void HighlightCursorLocation()
        {
            highlightCursorTime = DateTime.UtcNow;
        }
        private SKRect destAniCursorRect = SKRect.Empty;
        private SKRect srcAniCursorRect = SKRect.Empty;
        private DateTime startAniCursorTime = DateTime.MinValue;
        private DateTime endAniCursorTime = DateTime.MinValue;
        private bool showCursorTrail = false;
        private bool blockOutAppearingCharacter = false;
        float inflateCursorTrailWidth = 0;
        float inflateCursorTrailHeight = 0;
        SKRect GetAniRect(CursorState state)
        {
            SKRect leftRect = this.GetCursorRectFromTextPosition(state.Left);
            if (state.Left == state.Right)
            {
                return leftRect;
            }

            SKRect rightRect = this.GetCursorRectFromTextPosition(state.Right);
            if (leftRect.MidY > rightRect.Top && leftRect.MidY < rightRect.Bottom)
            {
                // Same line.
                return MathHelper.AverageRect(leftRect, rightRect);
            }
            else
            {
                // Not on the same line.
                return new SKRect(viewWidth / 2 - (leftRect.Width / 2), leftRect.Top, viewWidth / 2 + (leftRect.Width / 2), rightRect.Bottom);
            }
        }

        private bool IsCursorHighlightShowing
        {
            get
            {
                return (DateTime.UtcNow - this.highlightCursorTime).TotalMilliseconds < (KezaViewConstants.CursorHighlightTime * 1.1);
            }
        }

        private bool IsLineHighlightShowing
        {
            get
            {
                return (DateTime.UtcNow - this.highlightLineTime).TotalMilliseconds < (KezaViewConstants.LineHighlightTime * 1.1);
            }
        }

        private bool LineHighlightNeedsRedraw
        {
            get
            {
                return (DateTime.UtcNow - this.highlightLineRedrawTime).TotalMilliseconds > KezaViewConstants.LineHighlightRedraw;
            }
        }

        private void OnFastAnimationTimer(object source, EventArgs e)
        {
            if (!IsViewInfoCacheReady)
            {
                return;
            }

            if (IsCursorHighlightShowing)
            {
                SetNeedsDisplay(GetCursorHighlightRect(this.CursorState));
            }

            if (IsLineHighlightShowing && LineHighlightNeedsRedraw)
            {
                SetNeedsDisplay(GetLineHighlightRect(this.highlightLogicalLineNumber));
            }

            DateTime actualLastCursorMoveTime = this.lastCursorMoveTime;

            if (this.aniCursorRectNeedsErasing)
            {
                SetNeedsDisplay(this.aniCursorRect);
                foreach (SKRect rect in this.aniCursorTrailRects)
                {
                    SetNeedsDisplay(rect);
                }
                this.aniCursorRectNeedsErasing = false;
            }

            List<SKRect> newAniCursorTrailRects = new List<SKRect>();

            if (this.aniCursorRect != this.destAniCursorRect)
            {
                this.isCursorHidden = false;
                float aniCursorTotalTime = (float)(this.endAniCursorTime - this.startAniCursorTime).TotalMilliseconds;
                float aniCursorCurTime = (float)(DateTime.UtcNow - this.startAniCursorTime).TotalMilliseconds;
                this.aniCursorRect = MathHelper.InterpolateRect(this.srcAniCursorRect, this.destAniCursorRect, aniCursorCurTime / aniCursorTotalTime, MathHelper.EaseType.EaseOut);
                SetNeedsDisplay(this.aniCursorRect);

                // Handle our animation trail.
                if (this.showCursorTrail)
                {
                    while (aniCursorCurTime > 2.0f)
                    {
                        aniCursorCurTime -= 1.5f;
                        SKRect newRect = MathHelper.InterpolateRect(this.srcAniCursorRect, this.destAniCursorRect, aniCursorCurTime / aniCursorTotalTime, MathHelper.EaseType.EaseOut);
                        newRect.Inflate(this.inflateCursorTrailWidth, this.inflateCursorTrailHeight);
                        newAniCursorTrailRects.Add(newRect);
                        SetNeedsDisplay(newRect);
                        if (newAniCursorTrailRects.Count > 30)
                        {
                            break;
                        }
                    }
                }

                if (this.blockOutAppearingCharacter)
                {
                    SKRect rect = this.GetBlockOutRect(this.aniCursorRect, this.destAniCursorRect);
                    SetNeedsDisplay(rect);
                }

                actualLastCursorMoveTime = this.endAniCursorTime;
                this.aniCursorRectNeedsErasing = true;
            }
            this.aniCursorTrailRects = newAniCursorTrailRects;

            double totalMillisecondsSinceCursorMove = (DateTime.UtcNow - actualLastCursorMoveTime).TotalMilliseconds;
            if (totalMillisecondsSinceCursorMove > KezaViewConstants.WaitBeforeBlinkingCursor && KezaPreferences.BlinkCursor)
            {
                bool newIsCursorHidden = false;
                totalMillisecondsSinceCursorMove -= KezaViewConstants.WaitBeforeBlinkingCursor;
                totalMillisecondsSinceCursorMove = totalMillisecondsSinceCursorMove % KezaViewConstants.BlinkCycleLength;
                if (totalMillisecondsSinceCursorMove < KezaViewConstants.HideCursorLength)
                {
                    newIsCursorHidden = true;
                }
                if (newIsCursorHidden != isCursorHidden)
                {
                    isCursorHidden = newIsCursorHidden;

                    if (this.didDragToAdjustSelection)
                    {
                        SetNeedsDisplay(GetCursorRectFromTextPosition(this.CursorInfo.Select));
                    }
                    else
                    {
                        SetNeedsDisplay(GetCursorRectFromTextPosition(this.CursorInfo.Left));
                        SetNeedsDisplay(GetCursorRectFromTextPosition(this.CursorInfo.Right));
                    }
                }
            }

            if (this.hiddenAreaAlpha != this.hiddenAreaDestAlpha)
            {
                float totalHiddenAreaAlphaTime = (float)(this.hiddenAreaAlphaEndTime - this.hiddenAreaAlphaStartTime).TotalMilliseconds;
                float curHiddenAreaAlphaTime = (float)(DateTime.UtcNow - this.hiddenAreaAlphaStartTime).TotalMilliseconds;
                this.hiddenAreaAlpha = MathHelper.InterpolateLinear(this.hiddenAreaSrcAlpha, this.hiddenAreaDestAlpha, curHiddenAreaAlphaTime / totalHiddenAreaAlphaTime);
                SetNeedsDisplay(this.faderRect);
                this.faderRect = GetFaderRect();
                SetNeedsDisplay(this.faderRect);
            }
        }

        SKRect GetBlockOutRect(SKRect cur, SKRect dest)
        {
            return new SKRect(cur.Right, dest.Top, dest.Right, dest.Bottom);
        }

        private SKRect GetCursorHighlightRect(CursorState state)
        {
            SKRect rect = GetCursorRectFromTextPosition(state.Left);
            rect.Left = rect.Right = rect.MidX;
            rect.Top = rect.Bottom = rect.MidY;
            rect.Inflate(KezaViewConstants.MaxCursorHighlightExtraWidth + KezaViewConstants.CursorWidth, KezaViewConstants.MaxCursorHighlightExtraHeight + (KezaViewConstants.MaxCursorHeight / 2));
            return rect;
        }

        private SKRect GetLineHighlightRect(int lineNum)
        {
            if (lineNum >= this.Document.LineCount)
            {
                return SKRect.Empty;
            }

            float top = this.ViewInfoCache.GetLineY(lineNum);
            float bottom = top + this.ViewInfoCache.GetLineHeight(lineNum);
            int offset = this.HideSheetEdges ? 0 : KezaViewConstants.EdgeWidth;
            return new SKRect(XOffset + offset, top + YOffset, this.viewWidth + XOffset - offset, bottom + YOffset);
        }

        public void TabKeyPressed(bool leftward)
        {
            if (this.Document.IsTable(this.CursorInfo.SelectionStart.LogicalLineNumber))
            {
                this.MoveCursor(leftward ? MoveCursorCommand.PreviousTableCell : MoveCursorCommand.NextTableCell, false, true);
                return;
            }
            this.ChangeTabAtStartOfLine(this.CursorInfo.SelectionStart.LogicalLineNumber, this.CursorInfo.SelectionEnd.LogicalLineNumber, leftward);
        }

        private void ChangeTabAtStartOfLine(int startLine, int endLine, bool leftward)
        {
            if (this.Document.IsSingleLine)
            {
                return;
            }

            this.StartGroupingActions();
            for (int i = startLine; i <= endLine; ++i)
            {
                this.Document.GetParagraphFromLogicalLine(i, out string text, out string previousText, out _, false);

                bool isCode = this.Document.IsCode(i);
                int paragraphIndent = 0;
                int paragraphStartTextLength = 0;
                Justification defaultJustification = Justification.Default;

                ParagraphType paragraphType = isCode ? ParagraphType.Code : MarkdownParseUtilities.GetParagraphType(text, previousText, out defaultJustification, out paragraphIndent, out paragraphStartTextLength, this.KezaOrganizer.GetJustification);
                var textPosition = new TextPosition(i, paragraphStartTextLength);

                int headingLevel = MarkdownParseUtilities.GetHeadingLevel(paragraphType);
                if (headingLevel > 0)
                {
                    // Promote or demote this heading.
                    if (startLine == endLine)
                    {
                        if (leftward)
                        {
                            if (headingLevel != 1)
                            {
                                this.Document.DeleteText(textPosition, 1, this.CursorState);
                            }
                        }
                        else
                        {
                            if (headingLevel != 6)
                            {
                                this.Document.InsertText(textPosition, "#", this.CursorState);
                            }
                        }
                    }
                }
                else if (paragraphType != ParagraphType.HR)
                {
                    if (leftward)
                    {
                        if (textPosition.Offset < text.Length && text[textPosition.Offset] == '\t')
                        {
                            this.Document.DeleteText(textPosition, 1, this.CursorState);
                        }
                    }
                    else
                    {
                        if (MarkdownParseUtilities.IsBullet(paragraphType))
                        {
                            this.Document.InsertText(textPosition, "\t", this.CursorState);
                        }
                        else
                        {
                            this.Document.InsertText(textPosition, "\t", this.CursorState);
                        }
                    }
                }
            }
            this.StopGroupingActions();
        }

        public void SwitchSelectionJustification()
        {
            if (!this.Document.IsMarkdown)
            {
                return;
            }

            int selectionStartLine = this.CursorInfo.SelectionStart.LogicalLineNumber;
            int selectionEndLine = this.CursorInfo.SelectionEnd.LogicalLineNumber;

            // Find the default justification.
            Justification defaultJustification = Justification.Default;
            for (int i = selectionStartLine; i <= selectionEndLine; ++i)
            {
                if (!this.Document.IsCode(i))
                {
                    this.Document.GetParagraphFromLogicalLine(selectionStartLine, out string text, out _, out _, false);
                    if (!String.IsNullOrEmpty(text))
                    {
                        MarkdownParseUtilities.GetBlockquoteLevel(text, out string rest);
                        text = rest;
                        defaultJustification = MarkdownParseUtilities.GetJustification(text, out _);
                        if (defaultJustification == Justification.Default)
                        {
                            defaultJustification = KezaPreferences.DefaultJustification; // User's global default.
                        }
                    }
                }
            }

            if (defaultJustification == Justification.Default)
            {
                // Giving up.
                return;
            }

            // Switch to the next option.
            Justification newJustification = Justification.Default;
            switch (defaultJustification)
            {
                case Justification.Left:
                    newJustification = Justification.Center;
                    break;
                case Justification.Center:
                    newJustification = Justification.Right;
                    break;
                case Justification.Right:
                    newJustification = Justification.Left;
                    break;
            }
            if (newJustification == KezaPreferences.DefaultJustification)
            {
                newJustification = Justification.Default;
            }

            // Do it.
            this.SetSelectionJustification(newJustification);
        }

        public void SetSelectionJustification(Justification newJustification)
        {
            if (!this.Document.IsMarkdown)
            {
                return;
            }

            int selectionStartLine = this.CursorInfo.SelectionStart.LogicalLineNumber;
            int selectionEndLine = this.CursorInfo.SelectionEnd.LogicalLineNumber;

            this.StartGroupingActions();
            for (int i = selectionStartLine; i <= selectionEndLine; ++i)
            {
                TableInfo tableInfo = null;
                if (this.Document.IsTable(i))
                {
                    tableInfo = this.ViewInfoCache.GetTableInfo(i);
                    i = tableInfo.StartLine;
                }
                this.Document.GetParagraphFromLogicalLine(i, out string text, out string previousText, out _, false);
                bool isCode = this.Document.IsCode(i);
                Justification currentJustification = Justification.Default;
                int paragraphIndent = 0;
                int paragraphStartTextLength = 0;
                ParagraphType paragraphType = isCode ? ParagraphType.Code : MarkdownParseUtilities.GetParagraphType(text, previousText, out currentJustification, out paragraphIndent, out paragraphStartTextLength, this.KezaOrganizer.GetJustification);
                if (paragraphType != ParagraphType.Code && text.Length != 0)
                {
                    Justification verifiedNewJustification = newJustification;
                    // Matching the theme or global default drops the explicit mark for this line
                    // only.
                    if (this.KezaOrganizer.CurrentTheme.GetJustification(paragraphType) == newJustification || newJustification == KezaPreferences.DefaultJustification)
                    {
                        // We've gone back to the default for this paragraph type (or user gave up and went to theme default). Don't include an explicit justification.
                        verifiedNewJustification = Justification.Default;
                    }
                    if (MarkdownParseUtilities.ContainsImage(text) && verifiedNewJustification == Justification.Default && KezaPreferences.DefaultJustification != KezaPreferences.DefaultImageJustification)
                    {
                        verifiedNewJustification = KezaPreferences.DefaultJustification;
                    }
                    if (currentJustification == verifiedNewJustification)
                    {
                        // Nothing to do.
                        if (tableInfo != null)
                        {
                            i = tableInfo.EndLine;
                        }
                        continue;
                    }
                    string oldTag = MarkdownParseUtilities.GetJustificationTag(currentJustification);
                    int oldTagLength = oldTag.Length;
                    int oldTagOffset = paragraphStartTextLength - oldTagLength;
                    TextPosition textPosition = new TextPosition(i, paragraphStartTextLength);
                    if (oldTagOffset >= 0 && oldTagLength > 0 && (text.Substring(oldTagOffset, oldTagLength) == oldTag))
                    {
                        // Remove the existing justification marker and insert the new one in its place.
                        var oldJustificationPosition = new TextPosition(i, paragraphStartTextLength - oldTagLength);
                        textPosition = oldJustificationPosition;
                        this.Document.DeleteText(oldJustificationPosition, oldTagLength, this.CursorState);
                    }
                    if (verifiedNewJustification != Justification.Default)
                    {
                        string tag = MarkdownParseUtilities.GetJustificationTag(verifiedNewJustification);
                        this.Document.InsertText(textPosition, tag, this.CursorState);
                    }
                    if (tableInfo != null)
                    {
                        i = tableInfo.EndLine;
                    }
                }
            }
            this.StopGroupingActions();
        }

        void OnUpdateTextPositions(object sender, TextChangesSummaryEventArgs e)
        {
            if (e.IsDeletion)
            {
                this.CursorInfo.Left = this.CursorInfo.Left.AdjustForDeletion(e.position, e.deletedToPosition);
                this.CursorInfo.Right = this.CursorInfo.Right.AdjustForDeletion(e.position, e.deletedToPosition);
                this.CursorInfo.Select = this.CursorInfo.Select.AdjustForDeletion(e.position, e.deletedToPosition);
            }
            else
            {
                this.CursorInfo.Left = this.CursorInfo.Left.AdjustForInsertion(e.position, e.insertedTextLength, this.Document);
                this.CursorInfo.Right = this.CursorInfo.Right.AdjustForInsertion(e.position, e.insertedTextLength, this.Document);
                this.CursorInfo.Select = this.CursorInfo.Select.AdjustForInsertion(e.position, e.insertedTextLength, this.Document);
            }
        }

        public void DeleteNextToCursor(bool leftward, bool deleteWord)
        {
            this.CursorMoved();
            int deleteLength = 1;

            TextPosition nextCursorPosition = leftward ? this.CursorInfo.Left : this.CursorInfo.Right;
            int nextCursorLogicalLineNumber = nextCursorPosition.LogicalLineNumber;

            if (!this.CursorInfo.SelectionExists)
            {
                string nextLogicalLine = this.Document.GetLogicalLine(nextCursorLogicalLineNumber, false);
                if (this.Document.IsTable(nextCursorLogicalLineNumber))
                {
                    if (nextCursorPosition.Offset == 0)
                    {
                        if (leftward)
                        {
                            if (nextCursorLogicalLineNumber > 0)
                            {
                                if (!this.Document.IsTable(nextCursorLogicalLineNumber - 1))
                                {
                                    string previousLogicalLine = this.Document.GetLogicalLine(nextCursorLogicalLineNumber - 1, false);
                                    if (previousLogicalLine.Length > 0)
                                    {
                                        // Beginning of a non-empty table. Do nothing.
                                        return;
                                    }
                                }
                                else
                                {
                                    deleteLength = 2;
                                }
                            }
                        }
                        else
                        {
                            // First character of table. Don't delete, just move right.
                            this.MoveCursor(MoveCursorCommand.RightCharacter, false, true);
                            nextCursorPosition = this.CursorInfo.Left;
                        }
                    }
                    else if (nextCursorPosition.Offset == nextLogicalLine.Length)
                    {
                        if (leftward)
                        {
                            // Last character of table. Don't delete, just move left.
                            this.MoveCursor(MoveCursorCommand.LeftCharacter, false, true);
                            nextCursorPosition = this.CursorInfo.Left;
                        }
                        else
                        {
                            if (nextCursorLogicalLineNumber < this.Document.LineCount - 1)
                            {
                                if (!this.Document.IsTable(nextCursorLogicalLineNumber + 1))
                                {
                                    string followingLogicalLine = this.Document.GetLogicalLine(nextCursorLogicalLineNumber + 1, false);
                                    if (followingLogicalLine.Length > 0)
                                    {
                                        // End of a non-empty table. Do nothing.
                                        return;
                                    }
                                }
                                else
                                {
                                    deleteLength = 2;
                                }
                            }
                        }
                    }
                    else
                    {
                        int[] colStartIndexes = MarkdownParseUtilities.GetColumnIndexesFromTableLine(nextLogicalLine);
                        bool isAtCellStart = colStartIndexes.SingleOrDefault(i => i == nextCursorPosition.Offset) != 0;
                        bool isAtCellEnd = colStartIndexes.SingleOrDefault(i => i == nextCursorPosition.Offset + 1) != 0;
                        int column = this.GetColumnNumber(colStartIndexes, nextCursorPosition.Offset);
                        if (isAtCellStart)
                        {
                            if (leftward && column == 0)
                            {
                                if (this.Document.IsTable(nextCursorLogicalLineNumber - 1))
                                {
                                    deleteLength = 2;
                                }
                                else
                                {

                                    this.MoveCursor(MoveCursorCommand.LeftCharacter, false, true);
                                    return;
                                }
                            }
                        }
                        if (isAtCellEnd)
                        {
                            if (!leftward && column == colStartIndexes.Length - 2)
                            {
                                if (this.Document.IsTable(nextCursorLogicalLineNumber + 1))
                                {
                                    deleteLength = 2;
                                }
                                else
                                {
                                    this.MoveCursor(MoveCursorCommand.RightCharacter, false, true);
                                    return;
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (this.Document.IsTable(nextCursorLogicalLineNumber + 1) && !leftward && nextCursorPosition.Offset == nextLogicalLine.Length && nextLogicalLine.Length != 0)
                    {
                        // Last character of non-empty line preceding table. Don't do anything.
                        return;
                    }
                    else if (this.Document.IsTable(nextCursorLogicalLineNumber - 1) && leftward && nextCursorPosition.Offset == 0 && nextLogicalLine.Length != 0)
                    {
                        // First character of non-empty line following table. Don't do anything.
                        return;
                    }
                }
            }

            if (!this.CursorInfo.SelectionExists && deleteWord)
            {
                if (leftward)
                {
                    this.MoveCursor(MoveCursorCommand.LeftWord, true, true);
                }
                else
                {
                    bool rightIsStartOfWord = this.Document.IsStartOfWord(this.KezaOrganizer.CursorState.Left);
                    this.MoveCursor(MoveCursorCommand.RightWord, true, true);
                    bool rightIsStartOfWordAfterMovingRight = this.Document.IsStartOfWord(this.KezaOrganizer.CursorState.Right);
                    if (!rightIsStartOfWord && rightIsStartOfWordAfterMovingRight)
                    {
                        this.MoveCursor(MoveCursorCommand.LeftCharacter, true, true);
                    }
                }
            }

            // Determine which characters to delete.
            TextPosition start;
            TextPosition end;
            if (this.CursorInfo.SelectionExists)
            {
                start = this.CursorInfo.SelectionStart;
                end = this.CursorInfo.SelectionEnd;
            }
            else if (leftward)
            {
                start = TextPosition.FromPosition(nextCursorPosition, -deleteLength);
                start = this.Document.ValidateTextPosition(start, DirectionPreference.Left, this.HideSystemText, true);
                end = nextCursorPosition;
            }
            else
            {
                end = TextPosition.FromPosition(nextCursorPosition, deleteLength);
                end = this.Document.ValidateTextPosition(end, DirectionPreference.Right, this.HideSystemText, true);
                start = nextCursorPosition;
            }

            // Delete the characters.
            CursorState oldState = this.CursorState;
            this.CursorInfo.Right = this.CursorInfo.Select = this.CursorInfo.Left = start;
            this.Document.DeleteText(start, end, oldState);

            // If animations are enabled for the cursor move to the deletion point.
            if (KezaPreferences.AnimateCursorDuringTyping)
            {
                this.AnimateCursorTo(this.CursorState, false, false);
            }

            this.MaybeScrollBasedOnCursorLocation();
        }

        public void MaybeScrollBasedOnCursorLocation()
        {
            SKRect cursorRect = this.sheetGeometry.GetCursorRectFromTextPosition(this.CursorInfo.Left, out float height, out float bottomMargin, out _);

            float lineSpacing = this.NormalLineSpacing;

            cursorRect.Bottom += bottomMargin + YOffsetFromView + lineSpacing;
            cursorRect.Top = cursorRect.Bottom - height - lineSpacing;

            // Make sure the cursor is visible.
            this.KezaWrapperView.EnsureVisible(cursorRect);
        }

        public void TryCenterSelectionInView(float height)
        {
            SKRect selectionRect = this.sheetGeometry.GetCursorRectFromTextPosition(this.CursorInfo.Left, out float rowHeight, out float bottomMargin, out TextLine textLine);

            float lineSpacing = this.NormalLineSpacing;

            selectionRect.Bottom += bottomMargin + YOffsetFromView + lineSpacing;
            selectionRect.Top = selectionRect.Bottom - rowHeight - lineSpacing;

            // Modify the rect so that the visible rect lands where we want it to land.
            SKRect newVisibleRect = selectionRect;
            float mid = (newVisibleRect.Top + newVisibleRect.Bottom) / 2;
            float halfHeight = height * 0.5f;
            newVisibleRect.Top = mid - halfHeight;
            newVisibleRect.Bottom = mid + halfHeight;

            this.KezaWrapperView.EnsureVisible(newVisibleRect);

            HighlightLogicalLine(this.CursorInfo.Left.LogicalLineNumber); // Since mouse is in the window, but not on the selection.
        }

        public void SetCursorPosition(TextPosition position)
        {
            this.CursorInfo.Right = this.CursorInfo.Select = this.CursorInfo.Left = position;
        }

        void SetCursorStateCallbackForUndoRedoOperations(CursorState cursorState)
        {
            this.CursorInfo.Set(cursorState);
        }

        public void SetCursorState(CursorState cursorState, bool shouldAnimate)
        {
            this.BeginPossibleCursorChange();
            this.CursorInfo.Set(cursorState);
            this.EndPossibleCursorChange(!shouldAnimate);
        }

        public bool DisableWordWrap
        {
            get
            {
                return KezaOrganizer.DisableWordWrap;
            }
        }

        public TextPosition InsertTextReplacingSelection(string text)
        {
            this.BeginPossibleCursorChange();
            CursorState oldState = this.CursorState;
            this.CursorMoved();
            TextPosition insertPosition = this.CursorInfo.SelectionStart;
            int logicalLineNumber = insertPosition.LogicalLineNumber;
            bool extraCharToRemoveIfOnlyInsert = false;
            if (!this.CursorInfo.SelectionExists && text != "\r" && text != "\n")
            {
                string adjLine = this.Document.GetLogicalLine(logicalLineNumber, false);
                if (this.Document.IsTable(logicalLineNumber))
                {
                    // Edge cases. Insert at start/end of a table field, but the text doesn't already start/end with a table char.
                    if (insertPosition.Offset == 0)
                    {
                        if (!text.StartsWith("|", StringComparison.OrdinalIgnoreCase) || text.StartsWith("\\|", StringComparison.OrdinalIgnoreCase))
                        {
                            text = "|" + text;
                        }
                    }
                    else if (insertPosition.Offset == adjLine.Length)
                    {
                        if (!text.EndsWith("|", StringComparison.OrdinalIgnoreCase) || text.EndsWith("\\|", StringComparison.OrdinalIgnoreCase))
                        {
                            text = text + "|";
                            extraCharToRemoveIfOnlyInsert = true;
                        }
                    }
                }
            }

            // Replace the selection (this may be deleting, normal replacement, or even inserting). Always do our
            // insert at the selection start, and if there's a selection then we should replace instead of insert.
            this.StartGroupingActions();

            TextPosition start;
            TextPosition end;

            if (this.CursorInfo.MarkedTextExists)
            {
                start = this.CursorInfo.MarkStart;
                end = this.CursorInfo.MarkEnd;
            }
            else if (this.CursorInfo.SelectionExists)
            {
                start = this.CursorInfo.SelectionStart;
                end = this.CursorInfo.SelectionEnd;
            }
            else
            {
                start = end = null;
            }

            if (start != null)
            {
                CursorState cs = this.CursorState;
                this.SetCursorPosition(start);
                this.Document.DeleteText(start, end, cs);
                insertPosition = start;
            }

            TextPosition newCursorPosition = this.Document.InsertText(insertPosition, text, this.CursorState);
            if (extraCharToRemoveIfOnlyInsert)
            {
                newCursorPosition = TextPosition.FromPosition(newCursorPosition, -1);
            }
            newCursorPosition = this.Document.ValidateTextPosition(newCursorPosition, DirectionPreference.Right, this.HideSystemText);
            this.SetCursorPosition(newCursorPosition);
            this.CursorInfo.JustTypedSomething = true;
            this.StopGroupingActions();

            // If we're in disable word wrap mode, undo the last change if we've introduced word wrap.
            this.ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
            this.MaybeScrollBasedOnCursorLocation();
            if (this.KezaOrganizer.DisableWordWrap)
            {
                List<AutoDisposingList<TextLine>> lines = this.GetTextLineGroups(0, false, false);
                foreach (AutoDisposingList<TextLine> visualLines in lines)
                {
                    if (visualLines.Count > 1)
                    {
                        // Undo the last character insert.
                        this.Document.PerformUndo(this.CursorState, SetCursorStateCallbackForUndoRedoOperations);
                        this.CursorInfo.Set(oldState);
                        this.Document.ClearRedo();

                        if (text.Length > 1)
                        {
                            return InsertTextReplacingSelection(text.Substring(0, text.Length - 1));
                        }
                        return insertPosition;
                    }
                }
            }

            if (KezaPreferences.AnimateCursorDuringTyping)
            {
                this.AnimateCursorTo(this.CursorState, false, true);
            }

            // Special casing for automatic task markers.
            if (text == "]")
            {
                string taskCheck = this.Document.GetLogicalLine(this.CursorInfo.SelectionStart.LogicalLineNumber, false).Substring(0, this.CursorInfo.SelectionStart.Offset);
                string add = null;
                if (taskCheck == "* [ ]" || taskCheck == "[ ]" ||  taskCheck == " [ ]" || taskCheck == "* []" ||  taskCheck == "[]" || taskCheck == " []")
                {
                    add = "- ";
                }
                else if (taskCheck == "* [x]" || taskCheck == "[x]" ||  taskCheck == " [x]")
                {
                    add = "+ ";
                }
                if (add != null)
                {
                    this.InsertTextReplacingRange(add, new TextPosition(this.CursorInfo.SelectionStart.LogicalLineNumber, 0), this.CursorInfo.SelectionStart);
                }
            }

            this.EndPossibleCursorChange();

            return newCursorPosition;
        }

        public void InsertTextReplacingRange(string text, TextPosition start, TextPosition end)
        {
            this.StartGroupingActions();
            this.Document.DeleteText(start, end, this.CursorState);
            this.Document.InsertText(start, text, this.CursorState);
            this.StopGroupingActions();
        }

        public void Paste(SKBitmap bitmap)
        {
            TextPosition position = this.CursorInfo.SelectionStart;
            if (!this.Document.IsMarkdown || this.Document.IsCode(position.LogicalLineNumber))
            {
                return;
            }

            Guid guid = Guid.NewGuid();
            string ext = KezaPreferences.PastedImageSaveFormatExtension;

            string relativePath = $"{this.KezaOrganizer.SavePastedImagesTo}/{guid}.{ext}";
            string path = Path.Combine(this.Document.PathToParentFolder, relativePath);

            KezaUtilities.SaveBitmap(bitmap, path, KezaPreferences.PastedImageSaveFormat, KezaPreferences.PastedImageSaveQuality);
            this.AddedLocalImageAsset(path);
            string text = $"![]({relativePath})";

            // Don't do inline images at start of headings.
            if (this.Document.IsHeading(position.LogicalLineNumber))
            {
                text = "\n" + text;
            }
            this.InsertTextReplacingSelection(text);
        }

        private void AddedLocalImageAsset(string absolutePath)
        {
            KezaOrganizer.OnAddedLocalImageAsset(absolutePath);
        }

        public void PasteHtml(string html)
        {
            var position = this.CursorInfo.SelectionStart;
            bool isNonMarkdownText = !this.Document.IsMarkdown || this.Document.IsCode(position.LogicalLineNumber);

            string markdown = Keza.Core.HtmlConverter.ConvertToMarkdown(html, false, false);
            var textOps = new List<TextOp>();

            if (isNonMarkdownText)
            {
                MarkdownParseUtilities.FindImages(markdown, (int index, string imageText) =>
                {
                    textOps.Add(new TextOp(index, imageText.Length, ""));
                });
            }
            else if (KezaPreferences.SavePastedHtmlImagesLocally)
            {
                MarkdownParseUtilities.FindImageAddresses(markdown, (int index, string imageAddress) =>
                {
                    bool isImageDataInline = KezaUtilities.IsImageData(imageAddress, out string ext);
                    if (!isImageDataInline)
                    {
                        isImageDataInline = KezaUtilities.IsImageUrl(imageAddress, out ext);
                    }
                    if (!isImageDataInline)
                    {
                        isImageDataInline = KezaUtilities.IsImageUrlBasedOnResponseHeader(imageAddress, out ext);
                    }
                    string replacementText = this.SetupImageRetrievalAndInsertion(imageAddress, isImageDataInline, ext, out _, this.AddedLocalImageAsset);
                    textOps.Add(new TextOp(index, imageAddress.Length, replacementText));
                });
            }

            markdown = TextOp.ExecuteTextOperations(markdown, textOps);

            string text;
            if (isNonMarkdownText)
            {
                text = KezaUtilities.ConvertMarkdownToText(markdown);
            }
            else
            {
                text = markdown;
            }
            this.Paste(text, false);
        }

        private string RemoveRedundantMarkdownLink(string text)
        {
            // [aa](bb)[aa](bb)
            //  ^^ ^^ ^^ ^^^^
            if (text.Length > 8 && text.Length % 2 == 0)
            {
                int offset = (text.Length / 2) - 2;

                int firstStart = 1; // after [
                int secondStart = (text.Length / 2) + 1; // after [

                if (text[firstStart - 1] == '[' && text[secondStart - 1] == '(' && text[firstStart + offset] == ']' && text[secondStart + offset] == ')')
                {
                    string first = text.Substring(firstStart, offset);
                    string second = text.Substring(secondStart, offset);
                    if (first == second)
                    {
                        return first;
                    }
                }
            }
            return text;
        }

        public void Paste(string text, bool plainTextOnly)
        {
            text = text.Replace("\r\n", "\n");
            text = this.RemoveRedundantMarkdownLink(text);
            text = this.ProcessTextForAutomaticTables(text);
            TextPosition insertPosition = this.CursorInfo.SelectionStart;
            bool isNonMarkdownText = (!this.Document.IsMarkdown || this.Document.IsCode(insertPosition.LogicalLineNumber)) || plainTextOnly;
            bool wasImage = false;
            bool wasLocalImage = false;
            bool wasEmbeddedImage = false;
            if (!isNonMarkdownText)
            {
                wasImage = KezaUtilities.IsImageData(text, out string imageExt);
                if (!wasImage)
                {
                    wasImage = KezaUtilities.IsImageUrl(text, out imageExt);
                }
                if (!wasImage)
                {
                    wasImage = KezaUtilities.IsImageUrlBasedOnResponseHeader(text, out imageExt);
                }
                if (!wasImage)
                {
                    wasLocalImage = KezaUtilities.IsImageFile(text, out imageExt);
                }
                if (wasImage || wasLocalImage)
                {
                    string newText = this.SetupImageRetrievalAndInsertion(text, wasImage, imageExt, out string name, this.AddedLocalImageAsset);
                    text = "![" + name + "](" + newText + ")";
                }
                else
                {
                    if (KezaUtilities.IsEmbeddedImage(text, out string extension, out byte[] data))
                    {
                        wasEmbeddedImage = true;
                        text = this.DoImageRetrievalAndInsertion(data, insertPosition, extension);
                    }
                }
            }
            if (this.Document.IsHeading(insertPosition.LogicalLineNumber) && (wasImage || wasLocalImage || wasEmbeddedImage))
            {
                // Don't do inline images at start of headings.
                text = "\n" + text;
            }
            this.InsertTextReplacingSelection(text);

            // If the user pasted a link, and we're in markdown mode, then provide an extra link name. Do this asynchronously
            // to avoid freezing the UI.
            if (!wasImage && !wasLocalImage && !wasEmbeddedImage && !isNonMarkdownText && KezaUtilities.IsUrl(text) && KezaPreferences.ReplaceURLWithTitle)
            {
                Task.Run(() =>
                {
                    try
                    {
                        string title = WebUtilities.DownloadUrlTitle(text);
                        if (!String.IsNullOrEmpty(title))
                        {
                            title = RemoveSquareBrackets(title);
                            string finalText = "[" + title + "](" + text + ")";
                            string id = WebUtilities.GetVideoId(text, out string host);
                            if (id != null && (host == "youtu.be" || host == "www.youtube.com"))
                            {
                                // Youtube thumbnail.
                                string imageUrl = KezaUtilities.GetYouTubeImageUrl(id);
                                finalText = "[![" + title + "](" + imageUrl + ")](" + text + ")";
                            }
                            // Replaces only if the URL is still at the pasted spot, so later edits
                            // are not overwritten. The edit is made on the main thread, between the
                            // user's own edits.
                            this.KezaWrapperView.KezaInvokeOnMainThreadAndWait(() => ReplaceTextIfUnmovedAndAdjustCursor(insertPosition.LogicalLineNumber, insertPosition.Offset, text, finalText));
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error(LogMessage.Create($"Exception replacing URL with title: {e}"));
                    }
                });
            }
        }

        private string RemoveSquareBrackets(string title)
        {
            return title.Replace("[", "").Replace("]", "");
        }

        private string ProcessTextForAutomaticTables(string text)
        {
            if (!text.Contains("\t"))
            {
                return text;
            }

            string[] lines = text.Split('\n');
            bool changedAnything = false;
            for (int i = 0; i < lines.Length; ++i)
            {
                bool hitNonTab = false;
                bool hitTabAfterText = false;

                string curLine = lines[i];
                for (int j = 0; j < curLine.Length; ++j)
                {
                    if (curLine[j] != '\t')
                    {
                        hitNonTab = true;
                    }
                    else if (hitNonTab)
                    {
                        hitTabAfterText = true;
                        break;
                    }
                }

                if (hitTabAfterText)
                {
                    lines[i] = "|" + lines[i].Replace('\t', '|') + "|";
                    changedAnything = true;
                }
            }

            if (changedAnything)
            {
                return String.Join("\n", lines);
            }
            return text;
        }

        private string DoImageRetrievalAndInsertion(byte[] data, TextPosition insertPosition, string ext)
        {
            Guid guid = Guid.NewGuid();
            // ext holds its own dot.
            string fileName = $"{guid}{ext}";
            string fullname = Path.Combine(this.Document.PathToParentFolder, this.KezaOrganizer.SavePastedImagesTo, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(fullname));
            File.WriteAllBytes(fullname, data);
            return $"![]({fullname})";
        }

        private string SetupImageRetrievalAndInsertion(string address, bool isRemoteImage, string ext, out string imageName, Action<string> imageSavedLocally)
        {
            Guid guid = Guid.NewGuid();
            string basePath = this.Document.PathToParentFolder;
            string relativePath = $"{this.KezaOrganizer.SavePastedImagesTo}/{guid}{ext}";
            string absolutePath = Path.Combine(this.Document.PathToParentFolder, relativePath);

            if (isRemoteImage)
            {
                KezaUtilities.DownloadFileAsync(address, absolutePath, () => {
                    KezaImageManager.Instance.GetImageForAddress(relativePath, basePath)?.AttemptToFinishLoadingLocalImage(0);
                    imageSavedLocally?.Invoke(absolutePath);
                });
                imageName = "";
                if (address.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    imageName = address.Substring(address.LastIndexOf('/') + 1);
                    imageName = imageName.Substring(0, imageName.Length - ext.Length);
                }
            }
            else
            {
                KezaUtilities.CopyFileAsync(address, absolutePath, () => {
                    KezaImageManager.Instance.GetImageForAddress(relativePath, basePath)?.AttemptToFinishLoadingLocalImage(0);
                    imageSavedLocally?.Invoke(absolutePath);
                });
                imageName = Path.GetFileNameWithoutExtension(address);
            }
            return relativePath;
        }

        /// <summary>
        /// Replaces a range of text without changing the cursor's logical position, if and only if the text to replace
        /// doesn't appear to have moved (this is a safety feature for asynchronously-performed edits).
        /// </summary>
        /// <param name="lineNum">Line in which to look for text replacement.</param>
        /// <param name="target">Text to replace.</param>
        /// <param name="replacement">Replacement text.</param>
        /// <returns>True if the text was replaced.</returns>
        private bool ReplaceTextIfUnmovedAndAdjustCursor(int lineNum, int targetStartIndex, string target, string replacement)
        {
            if (Document.GetLogicalLine(lineNum, false).Substring(targetStartIndex, target.Length) == target)
            {
                var targetPosition = new TextPosition(lineNum, targetStartIndex);
                StartGroupingActions();
                Document.DeleteText(targetPosition, target.Length, CursorState);
                Document.InsertText(targetPosition, replacement, CursorState);
                StopGroupingActions();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces text without changing the cursor's logical position. If the text to replace is not found, this
        /// function does nothing. If you don't want to risk replacing the wrong text, use
        /// ReplaceTextIfUnmovedAndAdjustCursor.
        /// </summary>
        /// <param name="lineNum">Line in which to look for text replacement.</param>
        /// <param name="target">Text to replace.</param>
        /// <param name="replacement">Replacement text.</param>
        private void ReplaceTextAndAdjustCursor(int lineNum, string target, string replacement)
        {
            // This can't simply forward to ReplaceTextIfUnmovedAndAdjustCursor because we need to search for the first
            // instance of the text as a part of this function.
            int targetStartIndex = Document.GetLogicalLine(lineNum, false).IndexOf(target, StringComparison.Ordinal);
            if (targetStartIndex < 0)
            {
                return;
            }
            ReplaceTextIfUnmovedAndAdjustCursor(lineNum, targetStartIndex, target, replacement);
        }

        public void PerformUndo()
        {
            if (!this.Document.CanUndo)
            {
                return;
            }
            this.Document.PerformUndo(this.CursorState, SetCursorStateCallbackForUndoRedoOperations);
            this.MaybeScrollBasedOnCursorLocation();
        }

        public void PerformRedo()
        {
            if (!this.Document.CanRedo)
            {
                return;
            }
            this.Document.PerformRedo(this.CursorState, SetCursorStateCallbackForUndoRedoOperations);
            this.MaybeScrollBasedOnCursorLocation();
        }

        internal List<AutoDisposingList<TextLine>> GetTextLineGroups(int logicalLineNumber, bool usePlaceholderWhenEmpty, bool disableWordWrap)
        {
            this.Document.GetParagraphFromLogicalLine(logicalLineNumber, out string text, out string previousPhysicalLinesInCurrentParagraph, out string nextPhysicalLineInCurrentParagraph, usePlaceholderWhenEmpty);
            bool isTable = this.Document.IsTable(logicalLineNumber);
            string[] groups;
            TableInfo tableInfo = null;
            if (isTable)
            {
                tableInfo = this.ViewInfoCache.GetTableInfo(logicalLineNumber);
                groups = MarkdownParseUtilities.GetColumnsFromTableLine(text, out _);
                previousPhysicalLinesInCurrentParagraph = "";
                nextPhysicalLineInCurrentParagraph = "";
            }
            else
            {
                groups = new string[] { text };
            }

            var lines = new List<AutoDisposingList<TextLine>>();
            for (int i = 0; i < groups.Length; ++i)
            {
                string group = groups[i];
                int availableWidth = this.sheetGeometry.GetGroupWidth(logicalLineNumber, i, true);

                int totalLengthBeforeThisGroup = 0;
                for (int j = 0; j < i; ++j)
                {
                    totalLengthBeforeThisGroup += groups[j].Length + 1;
                }

                Justification defaultJustification = Justification.Default;
                if (isTable)
                {
                    defaultJustification = tableInfo.GetColumnJustification(i);
                }
                AutoDisposingList<TextLine> newLineGroup = this.GetTextLines(group, previousPhysicalLinesInCurrentParagraph, nextPhysicalLineInCurrentParagraph, availableWidth, logicalLineNumber, totalLengthBeforeThisGroup, i, defaultJustification, disableWordWrap);
                lines.Add(newLineGroup);
            }

            return lines;
        }


        public AutoDisposingList<TextLine> GetTextLines(string text, string previousTextInParagraph, string nextTextInParagraph, int availableWidth,
                                                        int logicalLineNumber, int startOffset, int groupNumber, Justification defaultJustification, bool disableWordWrap)
        {
            bool isMarkdown = this.Document.IsMarkdown;
            bool isCode = this.Document.IsCode(logicalLineNumber);
            bool isTable = this.Document.IsTable(logicalLineNumber);

            // Determine the paragraph type.
            int paragraphIndent = 0;
            int paragraphStartTextLength = 0;
            Justification justification = Justification.Default;
            ParagraphType paragraphType = isMarkdown ? isCode ? ParagraphType.Code : MarkdownParseUtilities.GetParagraphType(text, previousTextInParagraph, out justification, out paragraphIndent, out paragraphStartTextLength, this.KezaOrganizer.GetJustification) : ParagraphType.Normal;

            if (justification == Justification.Default)
            {
                // Fall back to theme or per-user default justification.
                justification = defaultJustification;
            }

            // Gather all tags for paragraph
            List<ToggleFormatFlag> flags = MarkdownParseUtilities.FindToggleFormatFlags(
                text,
                previousTextInParagraph,
                nextTextInParagraph,
                paragraphType,
                paragraphIndent,
                paragraphStartTextLength,
                this.Document.FormatTagInfos
            );
            var spanInfo = new ParagraphSpanInfo(flags, previousTextInParagraph.Length + 1, text.Length);

            var status = new FormatStatus();

            int currentFlag = 0;
            int startIndex = previousTextInParagraph.Length + 1;
            ToggleFormatFlag currentLinkFlag = ToggleFormatFlag.Empty;
            while (currentFlag < flags.Count)
            {
                if (flags[currentFlag].position >= startIndex)
                {
                    break;
                }

                status.ProcessFlag(flags[currentFlag]);
                currentLinkFlag = flags[currentFlag];
                currentFlag++;
            }


            int actualStartOfText = ((isCode || !isMarkdown) || isTable ? 0 : MarkdownParseUtilities.GetLeadingMarginCharacters(text.Substring(paragraphStartTextLength)) + paragraphStartTextLength);
            float firstLineIndent = 0;
            float otherLineIndent = 0;
            float rightIndent = 0;

            if (isMarkdown)
            {
                MarkdownParseUtilities.GetIndents(paragraphType, MarkdownParseUtilities.GetTabCount(text), paragraphIndent, isTable, out firstLineIndent, out otherLineIndent, out rightIndent);
            }

            var textLines = new AutoDisposingList<TextLine>();
            int currentOffsetInText = 0;
            int textLineIndex = 0;
            TextSequence prevSequence = null;
            TextSequence lastSequenceInLogicalLine = null;
            do
            {
                var textLine = new TextLine(paragraphType, paragraphIndent, justification, availableWidth, groupNumber);

                bool isFirstSequenceInTextLine = false;
                float remainingAvailableWidth = availableWidth;
                TextSequence curSequence = null;
                TextSequence curSequenceInTextLine = null;
                do
                {
                    // Create a new sequence.
                    int endIndex = text.Length;
                    if (currentFlag < flags.Count)
                    {
                        int newEndIndex = flags[currentFlag].position - startIndex;
                        if (newEndIndex < text.Length)
                        {
                            endIndex = newEndIndex;
                        }
                    }

                    // Create the sequence if either we should, or there's no sequence yet.
                    if (endIndex != currentOffsetInText || curSequence == null)
                    {
                        var curSequenceString = text.Substring(currentOffsetInText, endIndex - currentOffsetInText);
                        curSequence = new TextSequence(curSequenceString, status, paragraphType, new TextPosition(logicalLineNumber, startOffset + currentOffsetInText), currentLinkFlag.linkText, currentLinkFlag.resourceText, this.ZoomLevel, prevSequence, textLineIndex, this.KezaColors, this.ViewTypefaceInfo, this.Document, KezaOrganizer.LineSpacing);
                        spanInfo.Apply(curSequence);
                        if (!isFirstSequenceInTextLine)
                        {
                            isFirstSequenceInTextLine = true;
                            if (currentOffsetInText == 0)
                            {
                                // Only the first row gets the first-line indent; wrapped rows use
                                // the other-line indent.
                                textLine.LeftMargin += firstLineIndent * this.NormalTextSize;
                            }
                            else
                            {
                                textLine.LeftMargin += otherLineIndent * this.NormalTextSize;
                            }
                            textLine.RightMargin = rightIndent * this.NormalTextSize;
                            remainingAvailableWidth -= textLine.LeftMargin + textLine.RightMargin;
                            // Special case two character lists.
                            if (remainingAvailableWidth < KezaViewConstants.MinimumWidthForWordWrapping)
                            {
                                remainingAvailableWidth = KezaViewConstants.MinimumWidthForWordWrapping;
                            }
                        }

                        if (actualStartOfText > 0)
                        {
                            // Keep chomping out the leading characters.
                            int count = Math.Min(curSequence.Text.Length, actualStartOfText);
                            float sizeOfLeadingText = this.MeasureText(curSequence, textLine, count);
                            remainingAvailableWidth += sizeOfLeadingText;
                            textLine.LeftMargin -= sizeOfLeadingText;
                            textLine.HangingAmount += sizeOfLeadingText;
                            actualStartOfText -= count;
                        }

                        // If the entire sequence fits, add it and set up for the next sequence. This also handles the
                        // case where disableWordWrap is true.
                        float sequenceSize = this.MeasureText(curSequence, textLine);
                        if (sequenceSize <= remainingAvailableWidth || disableWordWrap)
                        {
                            textLine.AddSequence(curSequence);
                            prevSequence = curSequence;
                            curSequenceInTextLine = curSequence;
                            lastSequenceInLogicalLine = curSequence;
                            remainingAvailableWidth -= sequenceSize;
                        }
                        else
                        {
                            List<string> lines = this.LineBreak(
                                curSequence,
                                remainingAvailableWidth,
                                firstLineOnly: true,
                                isMidWordBreak: out bool isMidWordBreak
                            );

                            // Special-casing for when wrapping is needed for a failed middle-word wrap. This preserves
                            // spaces at the end of a text line.
                            if (curSequenceInTextLine != null && isMidWordBreak && !curSequenceInTextLine.IsSymbols)
                            {
                                if (curSequenceString.StartsWith(" ", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Our text starts with a space. Leave it at the end of the prior sequence.
                                    var space = new TextSequence(" ", status, paragraphType, curSequenceInTextLine.PositionEnd, null, null, this.ZoomLevel, curSequenceInTextLine, textLineIndex, this.KezaColors, this.ViewTypefaceInfo, this.Document, KezaOrganizer.LineSpacing);
                                    spanInfo.Apply(space);
                                    textLine.AddSequence(space);

                                    prevSequence = space;
                                    currentOffsetInText++;
                                    break;
                                }
                                else
                                {
                                    // Our sequence starts with a non wrappable character, such as a combining diacritic.
                                    // Move it to the next text line.
                                    break;
                                }
                            }

                            // We're going to replace this one with a shortened one and add our own.
                            curSequence.Dispose();
                            if (lines.Count > 0)
                            {
                                curSequence = new TextSequence(lines[0], status, paragraphType, new TextPosition(logicalLineNumber, startOffset + currentOffsetInText), currentLinkFlag.linkText, currentLinkFlag.resourceText, this.ZoomLevel, prevSequence, textLineIndex, this.KezaColors, this.ViewTypefaceInfo, this.Document, KezaOrganizer.LineSpacing);
                                spanInfo.Apply(curSequence);
                                textLine.AddSequence(curSequence);
                                prevSequence = curSequence;
                                curSequenceInTextLine = curSequence;
                                lastSequenceInLogicalLine = curSequence;
                                currentOffsetInText += lines[0].Length;
                            }
                            break;
                        }
                        currentOffsetInText = endIndex;
                    }

                    if (currentOffsetInText >= text.Length)
                    {
                        // We're done with this logical line.
                        break;
                    }

                    // Update format status based on new flag, and move to the next one, which we'll use for the next sequence.
                    if (currentFlag < flags.Count)
                    {
                        status.ProcessFlag(flags[currentFlag]);
                        currentLinkFlag = flags[currentFlag];
                    }
                    currentFlag++;
                } while (true /* we use explicit breaks in the above logic */);

                // We're done creating text sequences. Add the full text line.
                textLines.Add(textLine);

                // If we were able to add all the sequences for the logical line, exit our loop. Otherwise, we only
                // filled up the width of the text line.
                if (currentOffsetInText >= text.Length)
                {
                    // All done. Make some final cleanup to the last sequence in the logical line.
                    curSequence.IsLastInLogicalLine = true;
                    break;
                }

                textLineIndex++;
            } while (true /* we use explicit breaks in the above logic */);

            // Cursory color support for tables.
            TableInfo tableInfo = this.ViewInfoCache.GetTableInfo(logicalLineNumber);
            if (tableInfo != null && tableInfo.StartLine == logicalLineNumber)
            {
                // Line is first line of table. Set colors.
                for (TextSequence cur = lastSequenceInLogicalLine; cur != null; cur = cur.PrevSequence)
                {
                    if (!cur.IsSystem)
                    {
                        cur.TextColor = this.KezaColors.TableCellHeaderText;
                    }
                }
            }

            return textLines;
        }

        private void GetVisibleLines(out int start, out int end)
        {
            if (!IsViewInfoCacheReady)
            {
                start = end = 0;
                return;
            }

            var visibleRect = this.KezaWrapperView.GetVisibleRect();
            start = this.ViewInfoCache.GetLogicalLineNumberAtY(visibleRect.Top, out _, false); // If we include partly-visible lines, they don't get a chance to settle logically, and then aren't spellchecked ever.
            end = this.ViewInfoCache.GetLogicalLineNumberAtY(visibleRect.Bottom, out _, false);
        }

        private void SpellcheckVisibleLines()
        {
            if (!IsViewInfoCacheReady || this.spellChecker == null || !IsSpellcheckEnabled)
            {
                return;
            }

            this.GetVisibleLines(out int startLineInclusive, out int endLineInclusive);
            for (int i = startLineInclusive; i <= endLineInclusive; ++i)
            {
                List<AutoDisposingList<TextLine>> visualLineGroup = this.ViewInfoCache.GetTextLineGroups(i, true);
                if (visualLineGroup != null)
                {
                    foreach (AutoDisposingList<TextLine> visualLines in visualLineGroup)
                    {
                        bool updated = false;
                        Stopwatch stopwatch = new Stopwatch();
                        foreach (TextLine line in visualLines)
                        {
                            if (!line.IsSpellchecked)
                            {
                                stopwatch.Restart();
                                this.KezaWrapperView.KezaInvokeOnMainThreadAndWait(() =>
                                {
                                    updated |= line.Spellcheck(this.spellChecker, this.CursorInfo);
                                });
                                Thread.Sleep((int)stopwatch.ElapsedMilliseconds * 3);
                            }
                        }

                        // Text line color changes happen on the pointer, which doesn't set needs layout, so the redraw
                        // doesn't happen reliably.
                        if (updated)
                        {
                            this.SetNeedsDisplay(i, false);
                        }
                    }
                }
            }
        }

        private TextLine GetTextLineAtPosition(TextPosition position)
        {
            foreach (var visualLines in GetTextLineGroups(position.LogicalLineNumber, false, /* doesn't matter */ this.DisableWordWrap))
            {
                foreach (var visualLine in visualLines)
                {
                    if (visualLine.EndPosition >= position)
                    {
                        return visualLine;
                    }
                }
            }

            throw new Exception($"Can't get a TextLine for {position}");
        }

        public void GetLinkAt(TextPosition position, out string name, out string address)
        {
            if (position == null)
            {
                position = this.KezaOrganizer.CursorState.SelectionStart;
            }

            int offset = position.Offset;
            string linkName = null;
            string linkAddress = null;
            MarkdownParseUtilities.FindTaggedLinks(this.Document.GetLogicalLine(position.LogicalLineNumber, false), (Match match) =>
            {
                if (match.Index <= offset && match.Index + match.Length >= offset)
                {
                    linkName = match.Groups[1].Value;
                    linkAddress = match.Groups[2].Value;
                }
            });
            name = linkName;
            address = linkAddress;
        }

        public void ReplaceLinkAt(TextPosition position, string name, string address)
        {
            int offset = position.Offset;
            Match foundMatch = null;
            MarkdownParseUtilities.FindTaggedLinks(this.Document.GetLogicalLine(position.LogicalLineNumber, false), (Match match) =>
            {
                if (match.Index <= offset && match.Index + match.Length >= offset)
                {
                    foundMatch = match;
                }
            });
            if (foundMatch != null)
            {
                // Avoid the call to StartGroupingActions unless absolutely necessary, as it may set NeedsRedraw.
                if (foundMatch.Groups[1].Value != name || foundMatch.Groups[2].Value != address)
                {
                    this.StartGroupingActions();
                    if (address == null)
                    {
                        this.InsertTextReplacingRange(name, new TextPosition(position.LogicalLineNumber, foundMatch.Index), new TextPosition(position.LogicalLineNumber, foundMatch.Index + foundMatch.Length));
                    }
                    else
                    {
                        if (foundMatch.Groups[2].Value != address)
                        {
                            this.InsertTextReplacingRange(address, new TextPosition(position.LogicalLineNumber, foundMatch.Groups[2].Index), new TextPosition(position.LogicalLineNumber, foundMatch.Groups[2].Index + foundMatch.Groups[2].Length));
                        }
                        if (foundMatch.Groups[1].Value != name)
                        {
                            this.InsertTextReplacingRange(name, new TextPosition(position.LogicalLineNumber, foundMatch.Groups[1].Index), new TextPosition(position.LogicalLineNumber, foundMatch.Groups[1].Index + foundMatch.Groups[1].Length));
                        }
                    }
                    this.StopGroupingActions();
                }
            }
        }

        public bool CanInsertLinkAt(TextPosition start, TextPosition end)
        {
            if (start == end)
            {
                // Trying to insert a link in between two characters. Not allowed if those characters are part of an existing link.

                GetLinkAt(start, out _, out string address);
                if (address != null)
                {
                    return false;
                }
            }

            if (start.LogicalLineNumber != end.LogicalLineNumber)
            {
                // Can't insert a link that crosses physical lines.
                return false;
            }

            if (GetTextLineAtPosition(start).GroupNumber != GetTextLineAtPosition(end).GroupNumber)
            {
                // Can't insert a link that crosses rendered lines.
                return false;
            }

            var allowed = true;
            MarkdownParseUtilities.FindTaggedLinks(this.Document.GetLogicalLine(start.LogicalLineNumber, false), (Match match) =>
            {
                if ((match.Index <= start.Offset && match.Index + match.Length >= start.Offset) || // If our start is inside the link.
                    (match.Index <= end.Offset && (match.Index + match.Length >= end.Offset)) || // If our end is inside the link.
                    (match.Index >= start.Offset && match.Index + match.Length <= end.Offset)) // If the link is inside our text.
                {
                    allowed = false;
                }
            });
            return allowed;
        }

        public void InsertLinkAt(TextPosition start, TextPosition end, string name, string address)
        {
            if (!this.CanInsertLinkAt(start, end))
            {
                return;
            }

            this.InsertTextReplacingRange($"[{name}]({address})", start, end);
        }

        public void Dispose()
        {
            this.KezaWrapperView.RemoveAnimationHandler(OnFastAnimationTimer);
            this.KezaWrapperView.RemoveAnimationHandler(OnPointerScrollTimer);
            SpellChecker.RemoveSpellcheckAction(SpellcheckVisibleLines);
            this.Document.OnUpdateCacheLineModified -= OnTextModified;
            this.Document.OnUpdateCacheLinesRemoved -= OnTextModified;
            this.Document.OnUpdateCacheLinesInserted -= OnTextModified;
            this.Document.OnDocumentChanged -= OnDocumentChanged;
            this.Document.OnPlaceholderUpdateNeeded -= OnPlaceholderUpdateNeeded;
            this.Document.OnUpdateTextPositions -= OnUpdateTextPositions;
            ViewInfoCacheManager.Instance.Release(this, this.ViewInfoCache);
        }

        public SKRect GetCursorRectFromTextPosition(TextPosition position)
        {
            return sheetGeometry.GetCursorRectFromTextPosition(position);
        }

        public SKPoint GetPointFromTextPosition(TextPosition position, out float rowHeight, out float bottomMargin, out float heightAtPosition, out float baselineOffset, out TextLine textLine)
        {
            return sheetGeometry.GetPointFromTextPosition(position, out rowHeight, out bottomMargin, out heightAtPosition, out baselineOffset, out textLine);
        }

        public SKRect GetCharacterRect(TextPosition position)
        {
            return sheetGeometry.GetCharacterRect(position);
        }

        public TextPosition GetTextPositionFromPoint(float x, float y, bool validatePosition)
        {
            return sheetGeometry.GetTextPositionFromPoint(x, y, validatePosition);
        }


        private float scale;
        public float Scale
        {
            get
            {
                return this.scale;
            }
            set
            {
                this.scale = value;
            }
        }
        public Document Document { get; private set; }

        public HeadingLinesType GetHeadingLinesType(ParagraphType paragraphType)
        {
            return KezaOrganizer.GetHeadingLinesType(paragraphType);
        }

        public ViewInfoCache ViewInfoCache { get; private set; }
        bool IsViewInfoCacheReady
        {
            get
            {
                return this.ViewInfoCache != null && this.ViewInfoCache.IsInitialized;
            }
        }

        public KezaColors KezaColors
        {
            get { return this.KezaOrganizer.KezaColors; }
        }

        public SKPaint SelectionPaint
        {
            get { return this.selectionPaint; }
        }

        private void SetupPaints()
        {
            this.pagePaint = new SKPaint();
            this.noPagePaint = new SKPaint();
            this.cursorPaint = new SKPaint();
            this.cursorPaint2 = new SKPaint();
            this.cursorTrailPaint = new SKPaint();
            this.selectionPaint = new SKPaint();
            this.analogCursorPaint = new SKPaint();
            this.newlinePaint = new SKPaint();
            this.resizingRectPaint = new SKPaint()
            {
                Style = SKPaintStyle.Stroke,
                PathEffect = SKPathEffect.CreateDash(new[] { 5.0f, 5.0f }, 0),
                StrokeWidth = KezaViewConstants.ResizingStrokeWidth
            };
            this.resizingRectAltPaint = new SKPaint()
            {
                Style = SKPaintStyle.Stroke,
                PathEffect = SKPathEffect.CreateDash(new[] { 5.0f, 5.0f }, 5.0f),
                StrokeWidth = KezaViewConstants.ResizingStrokeWidth
            };
            this.markedTextPaint = new SKPaint();
            this.markedTextUnderlinePaint = new SKPaint();
            this.searchResultPaint = new SKPaint();
            this.cursorHighlightPaint = new SKPaint() { Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.CursorWidth };
            this.lineHighlightPaint = new SKPaint() { Style = SKPaintStyle.Fill };
            this.desktopPaint = new SKPaint();
            this.backgroundPaint = new SKPaint();
            this.measurePaint = new SKPaint() { SubpixelText = true, IsAntialias = true };
            this.leftEdgePaint = new SKPaint();
            this.rightEdgePaint = new SKPaint();
            this.topBottomEdgePaint = new SKPaint();
            this.debugPaint = new SKPaint() { Style = SKPaintStyle.Stroke, StrokeWidth = 0.5f, Color = new SKColor(255, 0, 0, 128) };
            this.debugFillPaint = new SKPaint() { Color = new SKColor(255, 0, 0, 64) };

            this.UpdatePaintColors();
        }

        internal float GetStartingXForTextLine(TextLine textLine, bool includeTextLineMarginAndJustification)
        {
            return this.sheetGeometry.GetStartingXForTextLine(textLine, includeTextLineMarginAndJustification);
        }

        private void UpdatePaintColors()
        {
            this.pagePaint.Color = this.KezaColors.Page;
            this.noPagePaint.Color = this.KezaColors.Desktop;
            this.cursorPaint.Color = this.KezaColors.Cursor;
            this.cursorPaint2.Color = this.KezaColors.Cursor2;
            this.analogCursorPaint.Color = this.KezaColors.AnalogCursor;
            this.selectionPaint.Color = this.KezaColors.Selection;
            this.newlinePaint.Color = this.KezaColors.Newline;
            this.resizingRectPaint.Color = this.KezaColors.Resizing;
            this.resizingRectAltPaint.Color = this.KezaColors.ResizingAlt;
            this.markedTextPaint.Color = this.KezaColors.MarkedText;
            this.markedTextUnderlinePaint.Color = this.KezaColors.MarkedTextUnderline;
            this.searchResultPaint.Color = this.KezaColors.SearchResultHighlight;
            this.cursorHighlightPaint.Color = this.KezaColors.CursorHighlight;
            this.lineHighlightPaint.Color = this.KezaColors.CursorHighlight;
            this.desktopPaint.Color = this.KezaColors.Desktop;

            this.backgroundAreaManager.kezaColors = this.KezaColors;
            this.interactionControlsManager.UpdatePaintColors(this.KezaColors);

            this.edgeGradientColors = new SKColor[] { this.KezaColors.PaperEdge, this.KezaColors.Desktop };

            this.leftEdgePaint.Shader?.Dispose();
            this.leftEdgePaint.Shader = SKShader.CreateLinearGradient(
                    new SKPoint(KezaViewConstants.EdgeWidth, 0),
                    new SKPoint(0, 0),
                    edgeGradientColors, null, SKShaderTileMode.Clamp);

            this.SetWidth(this.Width);
        }

        public int AvailableWidth
        {
            get
            {
                return viewWidth - marginLeft - marginRight;
            }
        }
        public int MarginLeft
        {
            get
            {
                return marginLeft;
            }
        }

        public int MarginRight
        {
            get
            {
                return marginRight;
            }
        }

        public int MarginTop
        {
            get
            {
                return marginTop;
            }
        }

        public int MarginBottom
        {
            get
            {
                return marginBottom;
            }
        }

        public CursorState CursorState
        {
            get
            {
                return new CursorState(this.CursorInfo);
            }
        }

        public float YOffsetFromView { get; set; }

        public float XOffset
        {
            get
            {
                return this.xOffset;
            }
            set
            {
                if (this.xOffset == value)
                {
                    return;
                }
                this.xOffset = value;
                this.SetNeedsDisplay(0, true);
            }
        }

        public float YOffset
        {
            get
            {
                return MarginTop - (this.NormalLineSpacing * 0.5f);
            }
        }

        public IKezaWrapperView KezaWrapperView { get; set; }
        IKezaOrganizer KezaOrganizer { get; set; }

        int Width
        {
            get
            {
                return this.viewWidth;
            }
            set
            {
                if (this.viewWidth == value)
                {
                    return;
                }

                this.viewWidth = value;
                this.CalculateWrappingAndHeight();
            }
        }

        public int ZoomLevel
        {
            get
            {
                return this.zoomLevel;
            }
            set
            {
                if (this.zoomLevel == value)
                {
                    return;
                }
                this.zoomLevel = value;
                this.CalculateWrappingAndHeight();
                this.SetNeedsDisplay(0, true, KezaViewConstants.ExtraHeightToInvalidateForDocumentWideChanges);
            }
        }

        public void SetInitialDocumentHeight()
        {
            this.KezaOrganizer.SetInitialDocumentHeight();
        }

        public void ShareCursorInfo(KezaSheet kezaSheet)
        {
            this.CursorInfo = kezaSheet.CursorInfo;
            this.ExtraCursorInfo = kezaSheet.ExtraCursorInfo;
        }

        public bool UseFixedWidthFont
        {
            get
            {
                return this.useFixedWidthFont;
            }
            set
            {
                if (this.useFixedWidthFont == value)
                {
                    return;
                }

                this.SetupToReturnToCurrentScrollPosition(out SKPoint point, out TextPosition position);

                this.useFixedWidthFont = value;
                this.CalculateWrappingAndHeight();

                this.ReturnToScrollPosition(point, position);
                this.SetNeedsDisplay(0, true, KezaViewConstants.ExtraHeightToInvalidateForDocumentWideChanges);
            }
        }

        public ViewTypefaceInfo ViewTypefaceInfo
        {
            get
            {
                return this.viewTypefaceInfo;
            }
            set
            {
                if (this.viewTypefaceInfo == value)
                {
                    return;
                }

                this.SetupToReturnToCurrentScrollPosition(out SKPoint point, out TextPosition position);

                this.viewTypefaceInfo = value;
                this.CalculateWrappingAndHeight();

                this.ReturnToScrollPosition(point, position);
                this.SetNeedsDisplay(0, true, KezaViewConstants.ExtraHeightToInvalidateForDocumentWideChanges);
            }
        }


        /**
         * Sets up to return to the current scroll position state, which is the position of the current selection if it
         * exists, or otherwise the position of the current cursor. If the referencePosition is not visible, then uses
         * the middle of the current visible rect instead.
         */
        private void SetupToReturnToCurrentScrollPosition(out SKPoint referencePoint, out TextPosition referencePosition)
        {
            if (!this.isMaster)
            {
                referencePoint = SKPoint.Empty;
                referencePosition = TextPosition.Undefined;
                return;
            }

            // Figure out our reference point.
            referencePosition = this.CursorInfo.SelectionStart;
            referencePoint = this.sheetGeometry.GetPointFromTextPosition(referencePosition, out _, out _, out _, out _, out var _);

            // Pick a new point if it's off-screen.
            SKRect r = this.KezaWrapperView.GetVisibleRect();
            if (!r.Contains(referencePoint))
            {
                referencePosition = this.sheetGeometry.GetTextPositionFromPoint(r.MidX, r.MidY, true);
                referencePoint = this.sheetGeometry.GetPointFromTextPosition(referencePosition, out _, out _, out _, out _, out _);
            }
        }


        /**
         * Returns to a given scroll position state, by scrolling so that the specified referencePosition stays at the
         * same vertical location as referencePoint.
         */
        void ReturnToScrollPosition(SKPoint referencePoint, TextPosition referencePosition)
        {
            if (!this.isMaster)
            {
                return;
            }

            var newReferencePoint = this.sheetGeometry.GetPointFromTextPosition(referencePosition, out _, out _, out _, out _, out _);
            var diff = referencePoint.Y - newReferencePoint.Y;
            this.SetOffsetNeededAfterHeightSet(-diff);
        }

        public bool HideSystemText
        {
            get
            {
                return this.hideSystemText;
            }
            set
            {
                if (this.hideSystemText == value)
                {
                    return;
                }

                if (this.IsViewInfoCacheReady)
                {
                    this.SetupToReturnToCurrentScrollPosition(out SKPoint point, out TextPosition position);

                    this.hideSystemText = value;
                    this.CalculateWrappingAndHeight();

                    this.ReturnToScrollPosition(point, position);
                    return;
                }
                this.hideSystemText = value;
            }
        }

        public void RefreshVisibleLines()
        {
            if (!IsViewInfoCacheReady)
            {
                return;
            }

            this.GetVisibleLines(out int startLine, out int endLine);
            this.ViewInfoCache.ClearTextLineGroupsCache();
            for (int i = startLine; i <= endLine; i++)
            {
                this.ViewInfoCache.RefreshLine(i);
            }
            this.KezaOrganizer.SetNeedsDisplay();
        }

        internal LogicalLineHeightInfo GetLogicalLineHeightInfo(int logicalLineNumber)
        {
            var logicalLineHeightInfo = new LogicalLineHeightInfo();
            if (viewWidth <= 0)
            {
                logicalLineHeightInfo.AddTextLineHeight(this.NormalRowHeight);
                return logicalLineHeightInfo;
            }

            if (this.Document.IsMarkdown)
            {
                float maxTotalHeight = 0;
                List<AutoDisposingList<TextLine>> textLines = this.ViewInfoCache.GetTextLineGroups(logicalLineNumber, false);
                for (int i = 0; i < textLines.Count; ++i)
                {
                    AutoDisposingList<TextLine> line = textLines[i];

                    LogicalLineHeightInfo curLogicalLineHeightInfo = new LogicalLineHeightInfo();
                    foreach (TextLine textLine in line)
                    {
                        float sizeOfTextLine = textLine.GetHeight(this.Document);
                        curLogicalLineHeightInfo.AddTextLineHeight(sizeOfTextLine);
                    }

                    if (curLogicalLineHeightInfo.TotalHeight > maxTotalHeight)
                    {
                        maxTotalHeight = curLogicalLineHeightInfo.TotalHeight;
                        logicalLineHeightInfo = curLogicalLineHeightInfo;
                    }
                }
            }
            else
            {
                string text = this.Document.GetLogicalLine(logicalLineNumber, true);

                List<string> lines = this.LineBreakForPlainText(logicalLineNumber, text, this.AvailableWidth, false, false);
                for (int i = 0; i < lines.Count; ++i)
                {
                    logicalLineHeightInfo.AddTextLineHeight(this.NormalRowHeight);
                }
            }

            return logicalLineHeightInfo;
        }

        /**
         * Returns the text size of the last line in the Document.
         */
        internal float GetLastLineTextSize()
        {
            if (this.Document.IsMarkdown)
            {
                List<AutoDisposingList<TextLine>> textLines = this.ViewInfoCache.GetTextLineGroups(this.Document.LineCountWithPlaceholder - 1, false);
                return textLines[0][textLines[0].Count - 1].GetHeight(this.Document);
            }
            return this.NormalTextSize;
        }

        /**
         * Setting this to true will prevent ViewInfoCache from recalculating total height when style/width changes
         * until set back to false.
         */
        public bool PauseCalculationOfHeightWhileMultipleSettingsAreModified
        {
            get { return this.pauseCalculationOfHeightDuringChanges; }
            set
            {
                if (this.pauseCalculationOfHeightDuringChanges == value)
                {
                    return;
                }

                this.pauseCalculationOfHeightDuringChanges = value;
                if (!this.pauseCalculationOfHeightDuringChanges)
                {
                    this.CalculateWrappingAndHeight();
                }
            }
        }

        private void CalculateWrappingAndHeight()
        {
            if (this.pauseCalculationOfHeightDuringChanges)
            {
                return;
            }

            float oldTotalHeight = 0;
            int oldLogicalLineNumber = 0;
            float oldTop = 0;

            if (this.ViewInfoCache != null)
            {
                oldTotalHeight = this.ViewInfoCache.TotalHeight;
                // We use the height at the top of the visible rect to try to re-scroll to that place if the wrapping changes.
                SKRect visibleRect = this.KezaWrapperView.GetVisibleRect();
                oldLogicalLineNumber = this.ViewInfoCache.GetLogicalLineNumberAtY(visibleRect.Top, out float lineTop, true);
                oldTop = visibleRect.Top + lineTop;
                ViewInfoCacheManager.Instance.Release(this, this.ViewInfoCache);
            }
            this.ViewInfoCache = ViewInfoCacheManager.Instance.Init(this, this.Document, this.viewWidth, this.ZoomLevel, this.useFixedWidthFont, this.hideSystemText, this.viewTypefaceInfo);
            if (this.ViewInfoCache.TotalHeight == 0)
            {
                this.ViewInfoCache.CalculateWrappingAndHeight(oldTop, oldLogicalLineNumber, oldTotalHeight);
            }
        }

        internal void ScrollAfterResize()
        {
            if (this.scrollToAfterResizeRect.IsEmpty)
            {
                return;
            }
            this.KezaWrapperView.EnsureVisible(this.scrollToAfterResizeRect);
            this.scrollToAfterResizeRect = SKRect.Empty;
            this.scrollOffsetPending = 0;
        }

        internal void SetOffsetNeededAfterHeightSet(float offsetNeeded)
        {
            this.scrollOffsetPending += offsetNeeded;
            this.scrollToAfterResizeRect = this.KezaWrapperView.GetVisibleRect();
            this.scrollToAfterResizeRect.Top += this.scrollOffsetPending;
            this.scrollToAfterResizeRect.Bottom += this.scrollOffsetPending;
        }

        public int NormalTextSize
        {
            get
            {
                return (KezaViewConstants.NormalLineHeight * this.ZoomLevel) / 100;
            }
        }

        public int NormalRowHeight
        {
            get
            {
                return (int)(this.NormalTextSize * this.KezaOrganizer.LineSpacing);
            }
        }

        /**
         * Gets the normal line spacing, which is the amount of bottom padding to add to the cursor height.
         */
        public int NormalLineSpacing
        {
            get
            {
                return (this.NormalRowHeight - this.NormalTextSize);
            }
        }

        // Gets the spacing used in the sheet.
        public float LineSpacing
        {
            get { return KezaOrganizer.LineSpacing; }
        }

        private List<string> LineBreakForPlainText(int logicalLineNumber, string text, float availableWidth, bool firstLineOnly, bool failOnLongWord)
        {
            using (TextSequence textSequence = new TextSequence(text,
                new TextPosition(logicalLineNumber, 0),
                this.NormalTextSize,
                KezaViewConstants.NormalLineWeight,
                TextSequence.TextStyle.Normal,
                this.viewTypefaceInfo.DefaultFontFamily,
                this.useFixedWidthFont,
                this.KezaColors.NormalText,
                this.KezaColors.TextBackground,
                this.KezaColors.TextBackgroundOutline,
                null,
                0,
                KezaOrganizer.LineSpacing))
            {
                return LineBreak(textSequence, availableWidth, firstLineOnly, out bool _);
            }
        }

        public int ValidateCutPoint(string text, int cut)
        {
            SkiaTextHelper.Instance.FindAllEmoji(text, (index, length) =>
            {
                if (index < cut && index + length > cut)
                {
                    cut = index + length;
                }
            });
            return cut;
        }

        private List<string> LineBreak(TextSequence sequence, float availableWidth, bool firstLineOnly, out bool isMidWordBreak)
        {
            List<string> lines = new List<string>();
            int currentOffset = 0;
            isMidWordBreak = false;
            if (sequence.IsImage)
            {
                // We don't handle this in word wrap because there's special logic elsewhere.
                isMidWordBreak = false;
                return lines;
            }

            string origText = sequence.Text;
            TextPosition position = sequence.Position;
            string text = origText;
            do
            {
                sequence.Text = KezaUtilities.TrimSpaces(text);
                sequence.Position = TextPosition.FromPosition(position, currentOffset);
                int remainingGoodChars = this.CountCharactersThatFit(sequence, availableWidth);

                // Look for emoji.
                if (remainingGoodChars == 0 && currentOffset == 0)
                {
                    remainingGoodChars = ValidateCutPoint(sequence.Text, 1);
                }

                // Detect conditions under which we're done.
                if (remainingGoodChars == sequence.Text.Length)
                {
                    currentOffset += text.Length;
                    if (currentOffset < origText.Length)
                    {
                        text += origText.Substring(currentOffset);
                    }
                    lines.Add(text);
                    break;
                }

                if (remainingGoodChars == 0)
                {
                    break;
                }

                string processedString = WordBreaker.Instance.BreakText(text, remainingGoodChars, true, out isMidWordBreak);
                currentOffset += processedString.Length;
                lines.Add(processedString);
                text = KezaUtilities.TrimSpaces(origText.Substring(currentOffset));
            } while (text.Length > 0 && !firstLineOnly);

            return lines;
        }
    }
}
