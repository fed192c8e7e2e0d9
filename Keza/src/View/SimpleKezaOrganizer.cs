/*
 * Connects a host wrapper view to one root KezaSheet that lays out, draws and edits a Document.
 * The constructor builds the Document and typeface settings and hooks timers and typeface loading,
 * but the sheet itself is only created on the first OnResized. Most members that read
 * MasterKezaSheet without a null check therefore expect OnResized to have run first. Editing and
 * cursor commands are forwarded to ActiveKezaSheet, while search, link, mark and formatting
 * queries go to MasterKezaSheet. The class also tiles the document into canvas views keyed by
 * vertical offset, debounces document-height updates on a slow timer, and rebuilds colors and
 * fonts from the current Theme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Keza;
using Keza.Model;
using Keza.Type;

namespace Keza.View
{
    public class SimpleKezaOrganizer : IKezaOrganizer
    {
        /// <summary>
        /// Returns the current colors object; ReapplyTheme swaps in a new instance rather than
        /// changing this one, so a caller holding an old reference keeps the old colors.
        /// </summary>
        public KezaColors KezaColors
        {
            get { return kezaColors; }
        }

        /// <summary>
        /// Stays null until the first OnResized builds the root sheet with the then-current
        /// Document, typeface info and scale.
        /// </summary>
        private KezaSheet kezaSheet;

        /// <summary>
        /// Virtual so a subclass can serve a different root sheet; every sheet-dependent member in
        /// this class reads through it, not through the field.
        /// </summary>
        protected virtual KezaSheet MasterKezaSheet
        {
            get { return kezaSheet; }
        }

        /// <summary>
        /// By default this is the master sheet; editing, cursor, paste and undo calls use it, so a
        /// subclass that returns another sheet redirects those calls while search and link calls
        /// still reach the master.
        /// </summary>
        protected virtual KezaSheet ActiveKezaSheet
        {
            get { return MasterKezaSheet; }
        }

        public event EventHandler<CursorStateChangedEventArgs> OnCursorStateChanged;

        protected IKezaWrapperView KezaWrapperView;
        protected KezaColors kezaColors = new KezaColors();
        private bool hasKeyboardFocus;
        private bool fireFocusChangedEventWhenPointerIsUp;
        public event EventHandler GotFocus;
        public event EventHandler LostFocus;
        public event EventHandler<AddedLocalImageAssetEventArgs> AddedLocalImageAsset;
        /// <summary>
        /// Maps a tile's top offset, in UI units and always a multiple of the tile height, to the
        /// canvas view that draws that band of the sheet.
        /// </summary>
        private Dictionary<int, IKezaCanvasView> kezaCanvasViews = new Dictionary<int, IKezaCanvasView>();
        private float lineSpacing = KezaPreferences.DefaultLineSpacing;
        private ViewTypefaceInfo viewTypefaceInfo;
        public Theme CurrentTheme { get; private set; } = new Theme();
        private bool disableWordWrap;
        private bool isSpellcheckEnabled = true;
        protected int Width;
        protected int Height;
        private float scale = 1.0f;
        /// <summary>
        /// Kept in a field so Shutdown can unsubscribe the exact delegate instance that the
        /// constructor added.
        /// </summary>
        private EventHandler<TypefaceLoadedEventArgs> newTypefaceLoadedHandler;

        public string SavePastedImagesTo { get; set; } = KezaPreferences.DefaultImageFolderName;

        public SimpleKezaOrganizer(IKezaWrapperView kezaWrapperView)
        {
            // A subclass constructor may replace this Document after the base constructor runs;
            // that works because the sheet that binds to Document is only built later in
            // OnResized.
            Document = new Document(KezaPreferences.UseShortenedFormatTags ? DocumentType.CompactMarkdown : DocumentType.Markdown, false);
            KezaWrapperView = kezaWrapperView;
            // Goes through the property setter; no sheet exists yet, so the value is only stored
            // and later passed to the KezaSheet constructor.
            ViewTypefaceInfo = new ViewTypefaceInfo(TypefaceManager.Instance.DefaultVariableWidthFontFamily, KezaViewConstants.NormalLineWeight);
            InitTimers();

            // Sample typefaces only need a redraw of visible lines; any other newly loaded
            // typeface can change theme fonts, so the whole theme is reapplied. A download raises
            // this on its own thread, so the sheets change on the main thread, between draws.
            newTypefaceLoadedHandler = (sender, e) =>
            {
                KezaWrapperView.KezaBeginInvokeOnMainThread(() =>
                {
                    if (e.IsSample)
                    {
                        RefreshVisibleLines();
                    }
                    else
                    {
                        ReapplyTheme();
                    }
                });
            };
            TypefaceStorage.Instance.NewTypefaceLoaded += newTypefaceLoadedHandler;
        }

        /// <summary>
        /// Registers both timer handlers with the wrapper's animation loop; the same method groups
        /// are removed in Shutdown and in the finalizer.
        /// </summary>
        void InitTimers()
        {
            KezaWrapperView.AddAnimationHandler(OnSlowTimer);
            KezaWrapperView.AddAnimationHandler(OnFastTimer);
        }

        ~SimpleKezaOrganizer()
        {
            KezaWrapperView.RemoveAnimationHandler(OnSlowTimer);
            KezaWrapperView.RemoveAnimationHandler(OnFastTimer);
        }

        /// <summary>
        /// Detaches the typeface handler and both timer handlers, whose owners outlive this
        /// instance and would otherwise keep it alive; the host view calls this when it shuts down.
        /// </summary>
        public void Shutdown()
        {
            TypefaceStorage.Instance.NewTypefaceLoaded -= newTypefaceLoadedHandler;
            KezaWrapperView.RemoveAnimationHandler(OnSlowTimer);
            KezaWrapperView.RemoveAnimationHandler(OnFastTimer);
        }

        public Document Document { get; protected set; }

        /// <summary>
        /// Values below 1 are clamped to 1, so setting 0 or -5 stores 1. Setting the current value
        /// returns early without calling OnZoomLevelSet. Both getter and setter need the sheet to
        /// exist.
        /// </summary>
        public int ZoomLevel
        {
            get { return MasterKezaSheet.ZoomLevel; }
            set
            {
                if (value < 1)
                {
                    value = 1;
                }

                if (ZoomLevel == value)
                {
                    return;
                }

                MasterKezaSheet.ZoomLevel = value;
                OnZoomLevelSet(value);
            }
        }

        /// <summary>
        /// Unlike most setters here, this can run before the sheet exists; the value is stored and
        /// the null-conditional call skips the document-wide update.
        /// </summary>
        public float LineSpacing
        {
            get
            {
                return lineSpacing;
            }
            set
            {
                if (lineSpacing != value)
                {
                    lineSpacing = value;
                    MasterKezaSheet?.UpdateForDocumentWideChange();
                }
            }
        }

        public virtual void SetMargins(int left, int right, int top, int bottom)
        {
            MasterKezaSheet.SetMargins(left, right, top, bottom);
            SetNeedsDisplay();
        }

        /// <summary>
        /// Converts between zoom percent and a point size where zoom 100 equals 14.5. Setting 16
        /// gives round(110.34) = 110, which reads back as 15.95, so a round trip may not return the
        /// exact value written.
        /// </summary>
        public float NormalFontSize
        {
            get { return ZoomLevel * 14.5f / 100.0f; }
            set { ZoomLevel = (int)Math.Round(value * 100.0f / 14.5f); }
        }

        protected virtual void OnZoomLevelSet(int value)
        {
            // do nothing by default
        }

        /// <summary>
        /// Gaining focus while the pointer is down postpones the GotFocus event until OnPointerUp.
        /// Losing focus, or gaining it with the pointer up, fires at once. The cursor rect is
        /// invalidated in every case where the value actually changes.
        /// </summary>
        public bool HasKeyboardFocus_Internal
        {
            get
            {
                return hasKeyboardFocus;
            }
            set
            {
                if (hasKeyboardFocus == value)
                {
                    return;
                }

                hasKeyboardFocus = value;

                if (KezaWrapperView.IsPointerDown && hasKeyboardFocus)
                {
                    fireFocusChangedEventWhenPointerIsUp = true;
                }
                else
                {
                    FireFocusChangedEvent();
                }

                MasterKezaSheet.InvalidateCursorRect();
            }
        }

        /// <summary>
        /// When the preference is on, tags are hidden while unfocused and shown while focused,
        /// before listeners hear of the change.
        /// </summary>
        private void FireFocusChangedEvent()
        {
            if (KezaPreferences.HideTagsWhenNotFocussed)
            {
                HideSystemText = !hasKeyboardFocus;
            }

            if (hasKeyboardFocus)
            {
                GotFocus?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                LostFocus?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// There is no equality check here, so the sheet and the OnUseFixedWidthFontSet hook see
        /// every assignment, even a repeated value.
        /// </summary>
        public bool UseFixedWidthFont
        {
            get { return MasterKezaSheet.UseFixedWidthFont; }
            set
            {
                MasterKezaSheet.UseFixedWidthFont = value;
                OnUseFixedWidthFontSet(value);
            }
        }

        /// <summary>
        /// A null value is replaced by the default variable-width family at normal weight, so the
        /// getter never returns null after construction. The sheet is updated only if it exists,
        /// and the hook always runs; redrawing is left to callers such as ReapplyTheme and
        /// DefaultFontFamily.
        /// </summary>
        public ViewTypefaceInfo ViewTypefaceInfo
        {
            get
            {
                return viewTypefaceInfo;
            }
            set
            {
                if (value == null)
                {
                    viewTypefaceInfo = new ViewTypefaceInfo(TypefaceManager.Instance.DefaultVariableWidthFontFamily, KezaViewConstants.NormalLineWeight);
                }
                else
                {
                    viewTypefaceInfo = value;
                }

                if (MasterKezaSheet != null)
                {
                    MasterKezaSheet.ViewTypefaceInfo = viewTypefaceInfo;
                }

                OnViewTypefaceInfoSet(viewTypefaceInfo);
            }
        }

        /// <summary>
        /// Virtual so a subclass can replace both accessors and its default; this base version
        /// skips unchanged values and otherwise relayouts the whole document.
        /// </summary>
        public virtual bool DisableWordWrap
        {
            get { return disableWordWrap; }
            set
            {
                if (disableWordWrap == value)
                {
                    return;
                }

                disableWordWrap = value;
                MasterKezaSheet.UpdateForDocumentWideChange();
            }
        }

        public bool HideCursor
        {
            get { return MasterKezaSheet.HideCursor; }
            set { MasterKezaSheet.HideCursor = value; }
        }

        /// <summary>
        /// Only turning spellcheck off refreshes the visible lines; turning it on just stores the
        /// flag.
        /// </summary>
        public bool IsSpellcheckEnabled
        {
            get { return isSpellcheckEnabled; }
            set
            {
                if (value == isSpellcheckEnabled)
                {
                    return;
                }

                isSpellcheckEnabled = value;

                if (!isSpellcheckEnabled)
                {
                    RefreshVisibleLines();
                }
            }
        }

        /// <summary>
        /// Compares against the sheet's own flag rather than a local field, so the hook fires only
        /// on a real change.
        /// </summary>
        public bool HideSystemText
        {
            get { return MasterKezaSheet.HideSystemText; }
            set
            {
                if (MasterKezaSheet.HideSystemText == value)
                {
                    return;
                }

                MasterKezaSheet.HideSystemText = value;
                OnHideSystemTextSet(value);
            }
        }

        protected virtual void OnUseFixedWidthFontSet(bool value)
        {
            // do nothing by default
        }

        protected virtual void OnViewTypefaceInfoSet(ViewTypefaceInfo value)
        {
            // do nothing by default
        }

        protected virtual void OnHideSystemTextSet(bool value)
        {
            // do nothing by default
        }

        /// <summary>
        /// Rounds to steps of 0.02, so 1.234 becomes round(61.7) / 50 = 1.24. The wrapper's height
        /// is set before the sheet's Scale because HeightForWrapperView reads the already updated
        /// field. OnScaleSet receives the unrounded value. Without a sheet the value is only
        /// stored, and OnResized copies it into the new sheet.
        /// </summary>
        public float Scale
        {
            get { return scale; }
            protected set
            {
                var newValue = (float)Math.Round(value * 50) / 50;

                if (scale == newValue)
                {
                    return;
                }

                scale = newValue;
                if (MasterKezaSheet != null)
                {
                    KezaWrapperView.SetDocumentHeight(HeightForWrapperView);
                    MasterKezaSheet.Scale = scale;
                    OnScaleSet(value);
                }
            }
        }

        /// <summary>
        /// Default reaction to a scale change is to reapply the sheet width from the current Width.
        /// </summary>
        protected virtual void OnScaleSet(float value)
        {
            PositionSheet();
        }

        public int NormalRowHeight
        {
            get { return MasterKezaSheet.NormalRowHeight; }
        }

        public CursorState CursorState
        {
            get { return MasterKezaSheet.CursorState; }
        }

        /// <summary>
        /// DateTime.MinValue marks "no height applied since the last reset", which lets OnSlowTimer
        /// apply the next pending change without waiting.
        /// </summary>
        DateTime documentHeightSetDateTime = DateTime.MinValue;
        /// <summary>
        /// Both dictionaries are replaced by the theme's own instances in ReapplyTheme; the empty
        /// ones make lookups fall back to defaults until a theme is applied.
        /// </summary>
        Dictionary<ParagraphType, HeadingLinesType> HeadingLinesTypeDict = new Dictionary<ParagraphType, HeadingLinesType>();
        Dictionary<ParagraphType, Justification> JustificationDict = new Dictionary<ParagraphType, Justification>();

        /// <summary>
        /// The sheet's total height times the current scale; for example 3000 at scale 1.5 gives
        /// 4500.
        /// </summary>
        protected float HeightForWrapperView => MasterKezaSheet.TotalHeight * Scale;

        public void ApplyFormattingToSelection(ToggleFormatFlagType toggleFormatFlagType)
        {
            ActiveKezaSheet.ApplyFormattingToSelection(toggleFormatFlagType);
        }

        public void ApplyColorToSelection(SKColor color)
        {
            ActiveKezaSheet.ApplyColorToSelection(color);
        }

        public void ApplyFontFamilyToSelection(string fontFamily)
        {
            ActiveKezaSheet.ApplyFontFamilyToSelection(fontFamily);
        }

        public void ApplyFontSizeToSelection(string fontSize)
        {
            ActiveKezaSheet.ApplyFontSizeToSelection(fontSize);
        }

        public void ApplyBackgroundColorToSelection(SKColor color)
        {
            ActiveKezaSheet.ApplyBackgroundColorToSelection(color);
        }

        public void RemoveColorFromSelection()
        {
            ActiveKezaSheet.RemoveColorFromSelection();
        }

        public void RemoveBackgroundColorFromSelection()
        {
            ActiveKezaSheet.RemoveBackgroundColorFromSelection();
        }

        public void RemoveFontFamilyFromSelection()
        {
            ActiveKezaSheet.RemoveFontFamilyFromSelection();
        }

        public void RemoveFontSizeFromSelection()
        {
            ActiveKezaSheet.RemoveFontSizeFromSelection();
        }

        public void SetTopLevelStyle(ParagraphType paragraphType)
        {
            ActiveKezaSheet.SetTopLevelStyle(paragraphType);
        }

        public void RemoveFormattingFromSelection()
        {
            ActiveKezaSheet.RemoveFormattingFromSelection();
        }

        public void RemoveFormatting(TextPosition start, TextPosition end)
        {
            ActiveKezaSheet.RemoveFormatting(start, end);
        }

        public void DeleteNextToCursor(bool leftward, bool deleteWord)
        {
            ActiveKezaSheet.DeleteNextToCursor(leftward, deleteWord);
        }

        public void InsertTextReplacingSelection(string text)
        {
            ActiveKezaSheet.InsertTextReplacingSelection(text);
        }

        public void SwitchSelectionJustification()
        {
            ActiveKezaSheet.SwitchSelectionJustification();
        }

        public void SetSelectionJustification(Justification newJustification)
        {
            ActiveKezaSheet.SetSelectionJustification(newJustification);
        }

        public void Paste(string text, bool plainTextOnly)
        {
            ActiveKezaSheet.Paste(text, plainTextOnly);
        }

        public void Paste(SKBitmap image)
        {
            ActiveKezaSheet.Paste(image);
        }

        public void PasteHtml(string html)
        {
            ActiveKezaSheet.PasteHtml(html);
        }

        public void InsertTextReplacingRange(string text, TextPosition start, TextPosition end)
        {
            ActiveKezaSheet.InsertTextReplacingRange(text, start, end);
        }

        public virtual void MoveCursor(MoveCursorCommand command, bool extendSelection, bool triggerScroll)
        {
            ActiveKezaSheet.MoveCursor(command, extendSelection, triggerScroll);
        }

        public void MoveCursor(TextPosition position, bool extendSelection, bool triggerScroll)
        {
            ActiveKezaSheet.MoveCursor(position, extendSelection, triggerScroll);
        }

        public TextPosition GetTextPositionAfterMoveCursorCommand(MoveCursorCommand command, TextPosition startPosition)
        {
            return ActiveKezaSheet.GetTextPositionAfterMoveCursorCommand(command, startPosition);
        }

        public void MaybeScrollBasedOnCursorLocation()
        {
            ActiveKezaSheet.MaybeScrollBasedOnCursorLocation();
        }

        /// <summary>
        /// Collapses any selection to its Left end, nudges the cursor inward if it sits at either
        /// end of the document, then moves the character before the cursor to after the next one.
        /// In "abc" with the cursor after "a", it takes "a", deletes it to get "bc" with the cursor
        /// at 0, moves right past "b", and inserts "a", giving "bac". At the end of "abc" the
        /// cursor first moves left to 2, so "b" and "c" swap to give "acb".
        /// </summary>
        public void TransposeAdjacentCharacters()
        {
            // We need at least two characters to have an adjacent pair we can transpose.
            if (Document.CharacterCount < 2)
            {
                return;
            }

            // Reads the master sheet's cursor state through the CursorState property even though
            // the edits below go to ActiveKezaSheet.
            TextPosition cursorPosition = CursorState.Left;
            CursorInfo cursorInfo = new CursorInfo();
            cursorInfo.Left = cursorPosition;
            cursorInfo.Right = cursorPosition;
            cursorInfo.Select = cursorPosition;
            ActiveKezaSheet.SetCursorState(new CursorState(cursorInfo), false);

            // If the cursor is at the very beginning of the document, move the cursor forward with the
            // command to transpose characters. On a Mac, the simple KeyDown event doesn't do this and
            // we need to move the cursor to not get an error next.
            if (cursorPosition == Document.StartOfDocumentPosition)
            {
                ActiveKezaSheet.MoveCursor(MoveCursorCommand.RightCharacter, false, true);
                cursorPosition = CursorState.Left;
            }
            else if (cursorPosition == Document.EndOfDocumentPosition)
            {
                ActiveKezaSheet.MoveCursor(MoveCursorCommand.LeftCharacter, false, true);
                cursorPosition = CursorState.Left;
            }

            // The character just before the cursor is captured before deletion so the same text
            // can be reinserted one position later.
            TextPosition previousPosition = GetTextPositionAfterMoveCursorCommand(MoveCursorCommand.LeftCharacter, cursorPosition);
            String adjacentString = ActiveKezaSheet.Document.GetTextRange(previousPosition, cursorPosition);

            ActiveKezaSheet.DeleteNextToCursor(true /* leftward */, false /* deleteWord */);
            ActiveKezaSheet.MoveCursor(MoveCursorCommand.RightCharacter, false, true);
            ActiveKezaSheet.InsertTextReplacingSelection(adjacentString);
        }

        public void TryCenterSelectionInView(float height)
        {
            ActiveKezaSheet.TryCenterSelectionInView(height);
        }

        public void SelectAdjacentText()
        {
            ActiveKezaSheet.SelectAdjacentText();
        }

        public List<SKRect> GetRectsCoveringRange(TextPosition startPosition, TextPosition endPosition)
        {
            return ActiveKezaSheet.GetRectsCoveringRange(startPosition, endPosition);
        }

        public SKRect GetCursorRectFromTextPosition(TextPosition textPosition)
        {
            return ActiveKezaSheet.GetCursorRectFromTextPosition(textPosition);
        }

        public virtual TextPosition GetTextPositionAtPoint(SKPoint point)
        {
            return ActiveKezaSheet.GetTextPositionFromPoint(point.X, point.Y, true);
        }

        public virtual void OnPointerDown(float x, float y, int clickCount, int buttonNumber, bool isShift, bool isControl,
            bool isAlt, bool isCmd, bool interactiveControlsOnly, out bool didActionResult)
        {
            ActiveKezaSheet.OnPointerDown(x, y, clickCount, buttonNumber, isShift, isControl, isAlt, isCmd,
                interactiveControlsOnly, out didActionResult);
        }

        public void OnPointerDrag(float x, float y)
        {
            ActiveKezaSheet.OnPointerDrag(x, y);
        }

        /// <summary>
        /// Rebuilds tile coverage for the new bounds, then sends a pointer move with the scroll
        /// flag set at the given point so the sheet can update hover state.
        /// </summary>
        public virtual void BoundsChanged(float x, float y)
        {
            EnsureFullCanvasCoverage();
            OnPointerMoved(x, y, false, false, false, false, true);
        }

        public virtual void OnPointerMoved(float x, float y, bool isShift, bool isControl, bool isAlt, bool isCmd, bool isScroll)
        {
            ActiveKezaSheet.OnPointerMoved(x, y, isShift, isControl, isAlt, isCmd, isScroll);
        }

        /// <summary>
        /// Completes a deferred focus change: the GotFocus event held back by
        /// HasKeyboardFocus_Internal is raised here, after the sheet has handled the release.
        /// </summary>
        public virtual void OnPointerUp(float x, float y)
        {
            ActiveKezaSheet.OnPointerUp(x, y);

            if (fireFocusChangedEventWhenPointerIsUp)
            {
                FireFocusChangedEvent();
                fireFocusChangedEventWhenPointerIsUp = false;
            }
        }

        /// <summary>
        /// The first call builds the root sheet. Width is applied and tiles are created before
        /// Scale is copied and Init runs, and FadeIn(0) comes last. Later calls only reapply the
        /// width and tile coverage. Width and Height are stored first because PositionSheet and the
        /// tiling read them.
        /// </summary>
        public virtual void OnResized(int width, int height)
        {
            Width = width;
            Height = height;

            if (MasterKezaSheet == null)
            {
                kezaSheet = new KezaSheet(this, KezaWrapperView, Document,
                    KezaWrapperView.GetSpellChecker(),
                    ViewTypefaceInfo, true /* isRootKezaSheet */);
                PositionSheet();
                EnsureFullCanvasCoverage();
                kezaSheet.Scale = Scale;
                kezaSheet.Init();
                kezaSheet.FadeIn(0);
            }
            else
            {
                PositionSheet();
                EnsureFullCanvasCoverage();
            }
        }

        /// <summary>
        /// Converts the UI width to the sheet's logical width; for example 800 at a
        /// UiToLogicalScale of 2 gives 1600.
        /// </summary>
        void PositionSheet()
        {
            MasterKezaSheet.SetWidth((int)(Width * KezaWrapperView.UiToLogicalScale));
        }

        /// <summary>
        /// Shifts the visible rect by whole viewport heights and asks the wrapper to show it; with
        /// a 600-high view, 1 scrolls down 600 and -0.5 scrolls up 300.
        /// </summary>
        public void ScrollByPage(float pageCount)
        {
            SKRect visibleRect = KezaWrapperView.GetVisibleRect();
            var amountToScroll = visibleRect.Height * pageCount;
            KezaWrapperView.EnsureVisible(new SKRect(visibleRect.Left, visibleRect.Top + amountToScroll, visibleRect.Right,
                visibleRect.Bottom + amountToScroll));
        }

        /// <summary>
        /// Keeps canvas tiles alive from one tile above to one tile below the visible area, clamped
        /// to 0 and to the document height in UI units. If the wrapper is not ready it does
        /// nothing, so a later call must fill in the tiles.
        /// </summary>
        private void EnsureFullCanvasCoverage()
        {
            if (!KezaWrapperView.IsReady)
            {
                // can't do it right now...
                return;
            }

            // Runs synchronously on the main thread, so callers get the updated tile set when this
            // returns.
            KezaWrapperView.KezaInvokeOnMainThreadAndWait(() =>
            {
                var visibleRect = KezaWrapperView.GetVisibleRect();

                // A visible rect shorter than the view's height is stretched so a short or empty
                // viewport still gets a full screen of tiles.
                if (visibleRect.Height < KezaWrapperView.VisibleHeight)
                {
                    visibleRect.Bottom = visibleRect.Top + KezaWrapperView.VisibleHeight;
                }

                // Tile height is the maximum canvas height converted to UI units. With a tile
                // height of 1000 and a visible span of 2500 to 3100 in a tall document, the range
                // is 1500 to 4100.
                int tileHeight = (int)(KezaViewConstants.MaxCanvasHeight / KezaWrapperView.UiToLogicalScale);
                int candidateMin = (int)Math.Max(0, visibleRect.Top - tileHeight);
                int candidateMax = (int)Math.Min(MasterKezaSheet.TotalHeight / KezaWrapperView.UiToLogicalScale, visibleRect.Bottom + tileHeight);

                // we want to sort to multiples of tileHeight to ensure we keep canvas views from unnecessary recreation/dereferencing
                candidateMin = (candidateMin / tileHeight) * tileHeight;
                // Rounding out to tile boundaries turns 1500 to 4100 into 1000 to 5000, so tiles
                // at 1000, 2000, 3000 and 4000 exist, and small scrolls keep the same keys and
                // views.
                candidateMax = ((candidateMax + tileHeight - 1) / tileHeight) * tileHeight;

                for (int candidate = candidateMin; candidate < candidateMax; candidate += tileHeight)
                {
                    if (!kezaCanvasViews.ContainsKey(candidate))
                    {
                        kezaCanvasViews[candidate] = KezaWrapperView.AddKezaCanvasView(MasterKezaSheet);
                    }
                    // The frame is reset on every pass, even for existing tiles, so width changes
                    // reach tiles that were already created.
                    KezaWrapperView.SetKezaCanvasViewFrame(kezaCanvasViews[candidate], new SKRect(0, candidate, Width,
                        candidate + tileHeight));
                }

                // remove ones that need to be dereferenced
                var keysToRemove = new List<int>();
                // Keys to drop are collected first and removed afterwards because a Dictionary
                // cannot be changed while its keys are being enumerated.
                foreach (var key in kezaCanvasViews.Keys)
                {
                    if (key < candidateMin || key > candidateMax)
                    {
                        KezaWrapperView.RemoveKezaCanvasView(kezaCanvasViews[key]);
                        keysToRemove.Add(key);
                    }
                }

                foreach (var keyToRemove in keysToRemove)
                {
                    kezaCanvasViews.Remove(keyToRemove);
                }
            });
        }

        public void PerformRedo()
        {
            ActiveKezaSheet.PerformRedo();
        }

        public void PerformUndo()
        {
            ActiveKezaSheet.PerformUndo();
        }

        public bool LoadFile(string path)
        {
            return Document.LoadFile(path);
        }

        public bool SaveFile(string path)
        {
            return Document.SaveFile(path);
        }

        /// <summary>
        /// Re-raises the sheet's notification with the organizer as sender; the new state is read
        /// from the master sheet, not from the source argument.
        /// </summary>
        public virtual void CursorStateChanged(KezaSheet source, CursorState oldCursorState, bool wasTextModifiedDuringCursorStateChange)
        {
            OnCursorStateChanged?.Invoke(this, new CursorStateChangedEventArgs(CursorState, oldCursorState, wasTextModifiedDuringCursorStateChange));
        }

        public virtual void OnSuperviewResized(int width, int height)
        {
            // Nothing to do in base class. Might be used in sub classes.
        }

        /// <summary>
        /// Debounces document-height updates. It skips work while there is no sheet or the height
        /// is 0. A pending change newer than the last applied one is applied once it is over 100 ms
        /// old, or at once if nothing has been applied since the last reset; a change at t=0 is
        /// skipped on a tick at t=50 and applied on a tick at t=150. With nothing pending, a height
        /// that drifts from the last applied value resets the stamp so the next change applies
        /// without delay.
        /// </summary>
        protected virtual void OnSlowTimer(object source, EventArgs e)
        {
            if (MasterKezaSheet == null || MasterKezaSheet.TotalHeight == 0)
            {
                return;
            }

            if (MasterKezaSheet.PendingDocumentHeightChangedDateTime > documentHeightSetDateTime)
            {
                if ((DateTime.UtcNow - MasterKezaSheet.PendingDocumentHeightChangedDateTime).TotalMilliseconds > 100
                    || documentHeightSetDateTime == DateTime.MinValue)
                {
                    // Posted to the main thread rather than run inline because the wrapper and the
                    // sheet are updated during layout and drawing there.
                    KezaWrapperView.KezaBeginInvokeOnMainThread(() =>
                    {
                        SetDocumentHeight();
                    });
                }
            }
            else if (MasterKezaSheet.TotalHeight != lastHeightSet)
            {
                documentHeightSetDateTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// The unscaled sheet height at the last SetDocumentHeight, compared in OnSlowTimer to
        /// detect drift.
        /// </summary>
        float lastHeightSet;

        /// <summary>
        /// Lets the host push the height right away instead of waiting for the slow timer's first
        /// tick.
        /// </summary>
        public void SetInitialDocumentHeight()
        {
            SetDocumentHeight();
        }

        /// <summary>
        /// Records the height and time, tells the wrapper the scaled height, and lets subclasses
        /// react. The sheet's pending stamp is cleared last so OnSlowTimer sees no pending change
        /// until the sheet records a new one.
        /// </summary>
        private void SetDocumentHeight()
        {
            lastHeightSet = MasterKezaSheet.TotalHeight;
            KezaWrapperView.SetDocumentHeight(HeightForWrapperView);
            documentHeightSetDateTime = DateTime.UtcNow;
            OnDocumentHeightChanged(MasterKezaSheet.IsHeightChangeDueToResize);
            MasterKezaSheet.PendingDocumentHeightChangedDateTime = DateTime.MinValue;
        }

        /// <summary>
        /// Marks every tile fully dirty. Each rect is built at the tile's top and then shifted back
        /// by it, leaving a tile-local rect from 0 to the maximum canvas height across the whole
        /// width.
        /// </summary>
        public virtual void SetNeedsDisplay()
        {
            EnsureFullCanvasCoverage();

            foreach (var top in kezaCanvasViews.Keys)
            {
                var dirtyRect = new SKRect(0, top, Width, top + KezaViewConstants.MaxCanvasHeight); // need to cover the width entirely, too
                dirtyRect.Top -= top;
                dirtyRect.Bottom -= top;
                kezaCanvasViews[top].SetNeedsDisplay(dirtyRect);
            }
        }

        public virtual void RefreshVisibleLines()
        {
            MasterKezaSheet?.RefreshVisibleLines();
        }

        /// <summary>
        /// Only height changes caused by a resize trigger the scroll correction and a full repaint;
        /// other changes rely on the wrapper's new height alone.
        /// </summary>
        protected virtual void OnDocumentHeightChanged(bool isHeightChangeDueToResize)
        {
            if(isHeightChangeDueToResize)
            {
                ActiveKezaSheet.ScrollAfterResize();
                SetNeedsDisplay();
            }
        }

        protected virtual void OnFastTimer(object source, EventArgs e)
        {
            // no-op
        }

        /// <summary>
        /// Takes a dirty rect in the sheet's logical coordinates and invalidates only the tiles it
        /// touches, in each tile's local coordinates. At a UiToLogicalScale of 2, the tile keyed
        /// 500 starts at logical 1000, so a dirty band from 1200 to 1300 becomes 200 to 300 in that
        /// tile. The loop walks a snapshot of the keys.
        /// </summary>
        public virtual void SetNeedsDisplay(KezaSheet source, SKRect dirtyRect)
        {
            foreach (var top in kezaCanvasViews.Keys.ToList())
            {
                var scaledTop = top * KezaWrapperView.UiToLogicalScale; // for HiDPI
                var testRect = new SKRect(0, scaledTop, Width, scaledTop + KezaViewConstants.MaxCanvasHeight); // need to cover the width entirely, too
                if (testRect.IntersectsWith(dirtyRect))
                {
                    var dirtyRectCopy = dirtyRect;
                    dirtyRectCopy.Top -= scaledTop;
                    dirtyRectCopy.Bottom -= scaledTop;
                    kezaCanvasViews[top].SetNeedsDisplay(dirtyRectCopy);
                }
            }
        }

        public void TabKeyPressed(bool leftward)
        {
            ActiveKezaSheet.TabKeyPressed(leftward);
        }

        public SKRect GetCharacterRect(TextPosition position)
        {
            return ActiveKezaSheet.GetCharacterRect(position);
        }

        /// <summary>
        /// Copies the whole current cursor state, then sets only the mark range, so selection and
        /// other fields stay as they were; the change is applied with animation.
        /// </summary>
        public void MarkText(TextPosition start, TextPosition end)
        {
            var cursorInfo = new CursorInfo();
            cursorInfo.Set(MasterKezaSheet.CursorState);
            cursorInfo.MarkStart = start;
            cursorInfo.MarkEnd = end;
            MasterKezaSheet.SetCursorState(new CursorState(cursorInfo), true);
        }

        /// <summary>
        /// Same copy-then-modify pattern as MarkText, clearing the mark while keeping the rest of
        /// the cursor state.
        /// </summary>
        public void UnmarkText()
        {
            var cursorInfo = new CursorInfo();
            cursorInfo.Set(MasterKezaSheet.CursorState);
            cursorInfo.UnmarkText();
            MasterKezaSheet.SetCursorState(new CursorState(cursorInfo), true);
        }

        /// <summary>
        /// Left becomes start and both Right and Select become end; any other cursor fields, such
        /// as a mark range, are carried over from the current state.
        /// </summary>
        public void SetSelection(TextPosition start, TextPosition end, bool shouldAnimate)
        {
            var cursorInfo = new CursorInfo();
            cursorInfo.Set(MasterKezaSheet.CursorState);
            cursorInfo.Left = start;
            cursorInfo.Right = cursorInfo.Select = end;
            SetCursorState(new CursorState(cursorInfo), shouldAnimate);
        }

        public void SetCursorState(CursorState cursorState, bool shouldAnimate)
        {
            MasterKezaSheet.SetCursorState(cursorState, shouldAnimate);
        }

        public bool OnLinkClicked(string link)
        {
            return KezaWrapperView.OnLinkClicked(link);
        }

        /// <summary>
        /// Reports a single rect covering the whole sheet from the origin.
        /// </summary>
        public virtual List<SKRect> GetSheetRects()
        {
            List<SKRect> result = new List<SKRect>();
            SKRect rect = new SKRect(0, 0, Width, MasterKezaSheet.TotalHeight);
            result.Add(rect);
            return result;
        }

        public int SearchResultCount
        {
            get
            {
                return MasterKezaSheet.SearchResultCount;
            }
        }

        public bool IsSearchActive
        {
            get
            {
                return MasterKezaSheet.IsSearchActive;
            }
        }

        public bool IsSearchResultSelected
        {
            get
            {
                return MasterKezaSheet.IsSearchResultSelected;
            }
        }

        /// <summary>
        /// Types the theme does not list fall back to HeadingLinesType.None, and to
        /// Justification.Default in GetJustification below.
        /// </summary>
        public HeadingLinesType GetHeadingLinesType(ParagraphType paragraphType)
        {
            if(HeadingLinesTypeDict.ContainsKey(paragraphType))
            {
                return HeadingLinesTypeDict[paragraphType];
            }

            return HeadingLinesType.None;
        }

        public Justification GetJustification(ParagraphType paragraphType)
        {
            if (JustificationDict.ContainsKey(paragraphType))
            {
                return JustificationDict[paragraphType];
            }

            return Justification.Default;
        }

        public void Search(string targetString, bool searchTags, bool caseSensitive, bool wholeWordsOnly)
        {
            MasterKezaSheet.Search(targetString, searchTags, caseSensitive, wholeWordsOnly);
        }

        public void SearchWithRegEx(string regExString, bool searchTags, bool caseSensitive)
        {
            MasterKezaSheet.SearchWithRegEx(regExString, searchTags, caseSensitive);
        }

        public void SelectSearch(SearchDirection direction)
        {
            ActiveKezaSheet.SelectSearch(direction);
        }

        public void ClearSearch()
        {
            MasterKezaSheet.ClearSearch();
        }

        public void ReplaceSelectedSearchResult(string text)
        {
            ActiveKezaSheet.ReplaceSelectedSearchResult(text);
        }

        public void ReplaceAllSearchResults(string text)
        {
            ActiveKezaSheet.ReplaceAllSearchResults(text);
        }

        /// <summary>
        /// Switches to plain Markdown, not the compact form, makes the document read-only, and
        /// hides tags, cursor and spell marks. It reads the sheet through HideSystemText and
        /// HideCursor, so it needs OnResized to have run. Turning spellcheck off here refreshes the
        /// visible lines if it had been on.
        /// </summary>
        public void ConfigureForReadonlyMarkdown()
        {
            Document.DocumentType = DocumentType.Markdown;
            Document.IsReadOnly = true;
            HideSystemText = true;
            HideCursor = true;
            IsSpellcheckEnabled = false;
            DisableLineHighlightOnHover = true;
            AlwaysShowArrowCursor = true;
        }

        public void GetLinkAt(TextPosition position, out string name, out string address)
        {
            MasterKezaSheet.GetLinkAt(position, out name, out address);
        }

        public void ReplaceLinkAt(TextPosition position, string name, string address)
        {
            MasterKezaSheet.ReplaceLinkAt(position, name, address);
        }

        public bool CanInsertLinkAt(TextPosition start, TextPosition end)
        {
            return MasterKezaSheet.CanInsertLinkAt(start, end);
        }

        public void InsertLinkAt(TextPosition start, TextPosition end, string name, string address)
        {
            MasterKezaSheet.InsertLinkAt(start, end, name, address);
        }

        public void ChangeIndent(int delta)
        {
            MasterKezaSheet.ChangeIndent(delta);
        }

        public SKColor GetBackgroundColorAtPosition(TextPosition pos)
        {
            return MasterKezaSheet.GetBackgroundColorAtPosition(pos);
        }

        public SKColor GetColorAtPosition(TextPosition pos)
        {
            return MasterKezaSheet.GetColorAtPosition(pos);
        }

        public string GetFontFamilyAtPosition(TextPosition pos)
        {
            return MasterKezaSheet.GetFontFamilyAtPosition(pos);
        }

        public float GetTextEmSizeAtPosition(TextPosition pos)
        {
            return MasterKezaSheet.GetTextEmSizeAtPosition(pos);
        }

        /// <summary>
        /// A null theme becomes a default Theme. For black-on-white output the print color changes
        /// are made on a clone, not on the instance that was passed in.
        /// </summary>
        public virtual void SetTheme(Theme theme, bool setBlackOnWhitePage)
        {
            this.CurrentTheme = theme ?? new Theme();

            if(setBlackOnWhitePage)
            {
                CurrentTheme = CurrentTheme.Clone();
                CurrentTheme.ModifyColorsForPrint();
            }

            ReapplyTheme();
        }

        /// <summary>
        /// Starts from fresh default colors and default typeface info and overlays the theme, so
        /// settings from a previous theme do not carry over. The new colors are stored before
        /// UpdateColors so the wrapper reads them. The typeface goes through the property setter,
        /// which pushes it to the sheet, and visible lines are redrawn last.
        /// </summary>
        public virtual void ReapplyTheme()
        {
            var theme = CurrentTheme;
            var kezaColors = new KezaColors();
            var viewTypefaceInfo = new ViewTypefaceInfo(TypefaceManager.Instance.DefaultVariableWidthFontFamily, KezaViewConstants.NormalLineWeight);

            if (theme != null)
            {
                theme.ApplyTo(kezaColors);
                // The theme's dictionaries are taken by reference, so later changes to them inside
                // the theme show up in GetHeadingLinesType and GetJustification.
                HeadingLinesTypeDict = theme.HeadingLinesTypeDict;
                JustificationDict = theme.JustificationDict;
                viewTypefaceInfo.ApplyTheme(theme);
            }

            this.kezaColors = kezaColors;
            KezaWrapperView.UpdateColors();
            ViewTypefaceInfo = viewTypefaceInfo;
            RefreshVisibleLines();
        }

        public void OnAddedLocalImageAsset(string absolutePath)
        {
            AddedLocalImageAsset?.Invoke(this, new AddedLocalImageAssetEventArgs(absolutePath));
        }

        public void ShowAnalogCursorAt(SKPoint point)
        {
            ActiveKezaSheet.ShowAnalogCursorAt(point);
        }

        public void HideAnalogCursor()
        {
            ActiveKezaSheet.HideAnalogCursor();
        }

        /// <summary>
        /// Returns false for null or blank words, when the wrapper has no spell checker, or when
        /// spellcheck is off; it returns true only for a word the checker reports as misspelled.
        /// </summary>
        public bool IsSpellcheckCorrectionAvailable(string word)
        {
            if (string.IsNullOrWhiteSpace(word))
            {
                return false;
            }

            var spellChecker = KezaWrapperView.GetSpellChecker();
            return spellChecker != null && IsSpellcheckEnabled && !spellChecker.IsSpelledCorrectly(word);
        }

        /// <summary>
        /// DefaultFontFamily is meant to be an internal detail of <c>SimpleKezaOrganizer</c>. When it is set
        /// it does not change the system font settings, only the default rendering of text that has not
        /// otherwise been tagged with the font set explicitly. This is useful in the mobile app to display
        /// text documents with a larger font.
        /// </summary>
        public String DefaultFontFamily
        {
            get
            {
                return ViewTypefaceInfo.DefaultFontFamily;
            }
            // Copies the current typeface info with only the family changed, assigns it through
            // the property so the sheet gets it, then redraws, since the ViewTypefaceInfo setter
            // does not redraw on its own.
            set
            {
                var newTypefaceInfo = new ViewTypefaceInfo(ViewTypefaceInfo);
                newTypefaceInfo.DefaultFontFamily = value;
                ViewTypefaceInfo = newTypefaceInfo;
                RefreshVisibleLines();
            }
        }

        private bool disableLineHighlightOnHover;
        /// <summary>
        /// Only stores the flag; it is not read in this class.
        /// </summary>
        public bool DisableLineHighlightOnHover
        {
            get
            {
                return disableLineHighlightOnHover;
            }
            set
            {
                disableLineHighlightOnHover = value;
            }
        }

        private bool alwaysShowArrowCursor;
        /// <summary>
        /// Each assignment also tells the wrapper which default pointer to show: an arrow when
        /// true, an I-beam when false.
        /// </summary>
        public bool AlwaysShowArrowCursor
        {
            get
            {
                return alwaysShowArrowCursor;
            }
            set
            {
                alwaysShowArrowCursor = value;
                this.KezaWrapperView.SetDefaultCursor(alwaysShowArrowCursor ? CursorType.Arrow : CursorType.IBeam);
            }
        }
    }
}
