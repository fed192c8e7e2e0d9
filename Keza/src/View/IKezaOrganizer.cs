/*
 * Declares the editor's coordinating surface. It exposes the Document, theme and colors, takes
 * pointer input, and offers cursor movement, editing, formatting, search, undo, link and file
 * operations. Many members share names and parameters with IKezaSheet. CursorStateChanged and
 * SetNeedsDisplay take the KezaSheet source as a parameter, which lets a sheet report cursor
 * changes and dirty rects through this interface. The wrapper view reaches it through its
 * KezaOrganizer property, and its events announce cursor changes, focus changes and newly added
 * local image assets.
 */
using System;
using System.Collections.Generic;
using Keza.Model;
using SkiaSharp;

namespace Keza.View
{
    public interface IKezaOrganizer
    {
        Document Document { get; }
        KezaColors KezaColors { get; }
        Theme CurrentTheme { get; }

        event EventHandler<CursorStateChangedEventArgs> OnCursorStateChanged;
        event EventHandler GotFocus;
        event EventHandler LostFocus;
        event EventHandler<AddedLocalImageAssetEventArgs> AddedLocalImageAsset;

        /// <summary>
        /// OnResized takes this view's new width and height, while OnSuperviewResized takes the
        /// size of the view that contains it.
        /// </summary>
        void OnResized(int width, int height);
        void OnSuperviewResized(int width, int height);

        string SavePastedImagesTo { get; set; }
        int ZoomLevel { get; set; }
        float LineSpacing { get; set; }
        float NormalFontSize { get; set; }
        bool UseFixedWidthFont { get; set; }
        int NormalRowHeight { get; }
        float Scale { get; }
        bool HideCursor { get; set; }
        bool IsSpellcheckEnabled { get; set; }
        void SetMargins(int left, int right, int top, int bottom);
        void SetTheme(Theme theme, bool setBlackOnWhitePage);
        void ReapplyTheme();
        string DefaultFontFamily { get; set; }
        /// <summary>
        /// A settable flag, unlike the read-only HasKeyboardFocus on IKezaWrapperView.
        /// </summary>
        bool HasKeyboardFocus_Internal { get; set; }
        bool DisableWordWrap { get; set; }
        bool DisableLineHighlightOnHover { get; set; }
        bool AlwaysShowArrowCursor { get; set; }

        void ConfigureForReadonlyMarkdown();

        /// <summary>
        /// clickCount lets repeated clicks be told apart. interactiveControlsOnly narrows what the
        /// press may act on, and the out parameter reports whether an action was taken. IKezaSheet
        /// declares the same signature.
        /// </summary>
        void OnPointerDown(float x, float y, int clickCount, int buttonNumber, bool isShift, bool isControl, bool isAlt, bool isCmd, bool interactiveControlsOnly, out bool didActionResult);
        void OnPointerUp(float x, float y);
        /// <summary>
        /// isScroll marks a move that comes with scrolling rather than a plain pointer move.
        /// </summary>
        void OnPointerMoved(float x, float y, bool isShift, bool isControl, bool isAlt, bool isCmd, bool isScroll);
        void OnPointerDrag(float x, float y);
        void BoundsChanged(float x, float y);
        CursorState CursorState { get; }
        bool HideSystemText { get; set; }
        /// <summary>
        /// Two overloads: one applies a named MoveCursorCommand, the other goes to an explicit
        /// position. In both, extendSelection and triggerScroll decide whether the selection grows
        /// and whether the view scrolls.
        /// </summary>
        void MoveCursor(MoveCursorCommand command, bool extendSelection, bool triggerScroll);
        void MoveCursor(TextPosition position, bool extendSelection, bool triggerScroll);
        void ScrollByPage(float pageCount);
        /// <summary>
        /// Starts from any given position rather than the current cursor, and returns the
        /// TextPosition the command would reach.
        /// </summary>
        TextPosition GetTextPositionAfterMoveCursorCommand(MoveCursorCommand command, TextPosition startPosition);
        void MaybeScrollBasedOnCursorLocation();
        SKRect GetCursorRectFromTextPosition(TextPosition textPosition);

        /// <summary>
        /// Returns a list rather than one rect, so a single range can be covered by several
        /// rectangles.
        /// </summary>
        List<SKRect> GetRectsCoveringRange(TextPosition startPosition, TextPosition endPosition);
        void SelectAdjacentText();
        void TransposeAdjacentCharacters();
        void TryCenterSelectionInView(float height);
        SKColor GetBackgroundColorAtPosition(TextPosition pos);
        SKColor GetColorAtPosition(TextPosition pos);
        string GetFontFamilyAtPosition(TextPosition pos);
        float GetTextEmSizeAtPosition(TextPosition pos);

        void InsertTextReplacingSelection(string text);
        void InsertTextReplacingRange(string text, TextPosition start, TextPosition end);
        /// <summary>
        /// Takes one ToggleFormatFlagType bit value naming the format to toggle on the selection.
        /// </summary>
        void ApplyFormattingToSelection(ToggleFormatFlagType toggleFormatFlagType); 
        void ApplyColorToSelection(SKColor color);
        void ApplyBackgroundColorToSelection(SKColor color);
        void ApplyFontFamilyToSelection(string fontFamily);
        /// <summary>
        /// Takes the size as a string, while GetTextEmSizeAtPosition returns it as a float.
        /// </summary>
        void ApplyFontSizeToSelection(string fontSize);
        void RemoveColorFromSelection();
        void RemoveBackgroundColorFromSelection();
        void RemoveFontFamilyFromSelection();
        void RemoveFontSizeFromSelection();
        void SetTopLevelStyle(ParagraphType paragraphType);
        void RemoveFormattingFromSelection();
        /// <summary>
        /// Works on an explicit range, while RemoveFormattingFromSelection works on the current
        /// selection.
        /// </summary>
        void RemoveFormatting(TextPosition start, TextPosition end);
        /// <summary>
        /// leftward picks the side of the cursor, and deleteWord widens the deletion from one
        /// character to a word.
        /// </summary>
        void DeleteNextToCursor(bool leftward, bool deleteWord);
        void TabKeyPressed(bool leftward);
        void SwitchSelectionJustification();
        void SetSelectionJustification(Justification newJustification);
        /// <summary>
        /// Three paste paths: text with an optional plain-text-only mode, a bitmap, and HTML
        /// through PasteHtml.
        /// </summary>
        void Paste(string text, bool plainTextOnly);
        void Paste(SKBitmap bitmap);
        void PasteHtml(string text);
        void PerformUndo();
        void PerformRedo();
        /// <summary>
        /// LoadFile and SaveFile report success or failure through their bool result.
        /// </summary>
        bool LoadFile(string path);
        bool SaveFile(string path);

        /// <summary>
        /// Receives both the sheet that changed and its previous CursorState, plus whether text was
        /// modified during the change, so the old and new state can be compared.
        /// </summary>
        void CursorStateChanged(KezaSheet source, CursorState oldCursorState, bool wasTextModifiedDuringCursorStateChange);
        void SetNeedsDisplay(KezaSheet source, SKRect dirtyRect);
        void SetNeedsDisplay();
        void RefreshVisibleLines();

        SKRect GetCharacterRect(TextPosition position);
        /// <summary>
        /// MarkText and UnmarkText set and clear a marked range, which is kept apart from the
        /// selection that SetSelection sets.
        /// </summary>
        void MarkText(TextPosition start, TextPosition end);
        void SetSelection(TextPosition start, TextPosition end, bool shouldAnimate);
        void UnmarkText();
        void SetCursorState(CursorState cursorState, bool shouldAnimate);

        /// <summary>
        /// Takes an SKPoint, while IKezaSheet.GetTextPositionFromPoint takes separate floats and a
        /// validatePosition flag.
        /// </summary>
        TextPosition GetTextPositionAtPoint(SKPoint point);
        void ShowAnalogCursorAt(SKPoint point);
        void HideAnalogCursor();
        bool OnLinkClicked(string link);
        void GetLinkAt(TextPosition position, out string name, out string address);
        void ReplaceLinkAt(TextPosition position, string name, string address);
        /// <summary>
        /// Lets a caller check a range with CanInsertLinkAt before calling InsertLinkAt on it.
        /// </summary>
        bool CanInsertLinkAt(TextPosition start, TextPosition end);
        void InsertLinkAt(TextPosition start, TextPosition end, string name, string address);
        List<SKRect> GetSheetRects();
        /// <summary>
        /// Search and SearchWithRegEx start a search, and SelectSearch steps through its results.
        /// The two Replace methods act on those results and ClearSearch ends the search. The three
        /// read-only properties below report the count and state.
        /// </summary>
        void Search(string targetString, bool searchTags, bool caseSensitive, bool wholeWordsOnly);
        void SearchWithRegEx(string regExString, bool searchTags, bool caseSensitive);
        void SelectSearch(SearchDirection direction);
        void ReplaceSelectedSearchResult(string replacementText);
        void ReplaceAllSearchResults(string replacementText);
        void ClearSearch();
        int SearchResultCount { get; }
        bool IsSearchActive { get; }
        bool IsSearchResultSelected { get; }

        HeadingLinesType GetHeadingLinesType(ParagraphType paragraphType);
        Justification GetJustification(ParagraphType paragraphType);

        void SetInitialDocumentHeight();
        void ChangeIndent(int delta);
        void OnAddedLocalImageAsset(string absolutePath);
        bool IsSpellcheckCorrectionAvailable(string word);
    }
}
