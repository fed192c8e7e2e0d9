/*
 * Declares one sheet that draws the Document onto an SKCanvas, handles pointer input, keeps a
 * CursorState and edits, formats, searches and undoes. It reaches its host through
 * KezaWrapperView. Many members mirror IKezaOrganizer, which takes a KezaSheet when a sheet
 * reports cursor changes or dirty rects.
 */
using System;
using Keza.Model;
using SkiaSharp;

namespace Keza.View
{
    public interface IKezaSheet
    {
        Document Document { get; }
        IKezaWrapperView KezaWrapperView { get; }
        void SetWidth(int width);
        /// <summary>
        /// Returns a float and reports through reachedEndOfDocument whether drawing reached the
        /// document's end. The margin, image-wait, widow, orphan and orphan-header flags adjust how
        /// the rect is filled when output is split into pages.
        /// </summary>
        float Draw(SKCanvas canvas, SKRect dirtyRect, bool applyMarginsToRect, bool waitForImagesToLoad, bool widowAndOrphanProtection, bool orphanHeaderProtection, out bool reachedEndOfDocument);
        int ZoomLevel { get; set; }
        bool UseFixedWidthFont { get; set; }

        int NormalRowHeight { get; }
        void OnPointerDown(float x, float y, int clickCount, int buttonNumber, bool isShift, bool isControl, bool isAlt, bool isCmd, bool interactiveControlsOnly, out bool didActionResult);
        void OnPointerUp(float x, float y);
        void OnPointerMoved(float x, float y, bool isShift, bool isControl, bool isAlt, bool isCmd, bool isScroll);
        CursorState CursorState { get; }
        void MoveCursor(MoveCursorCommand command, bool extendSelection, bool triggerScroll);
        void MoveCursor(TextPosition position, bool extendSelection, bool triggerScroll);
        SKRect GetCursorRectFromTextPosition(TextPosition position);
        void HighlightCursorLocation();
        SKRect GetCharacterRect(TextPosition position);
        void SetCursorState(CursorState cursorState, bool shouldAnimate);
        /// <summary>
        /// validatePosition controls whether the computed position is checked before it is
        /// returned.
        /// </summary>
        TextPosition GetTextPositionFromPoint(float x, float y, bool validatePosition);
        SKColor GetBackgroundColorAtPosition(TextPosition pos);
        SKColor GetColorAtPosition(TextPosition pos);
        string GetFontFamilyAtPosition(TextPosition pos);
        float GetTextEmSizeAtPosition(TextPosition pos);
        /// <summary>
        /// Returns a TextPosition here, while the organizer's method of the same name returns
        /// nothing.
        /// </summary>
        TextPosition InsertTextReplacingSelection(string text);
        void InsertTextReplacingRange(string text, TextPosition start, TextPosition end);
        void ApplyFormattingToSelection(ToggleFormatFlagType toggleFormatFlagType); 
        void ApplyColorToSelection(SKColor color);
        void ApplyFontFamilyToSelection(string fontFamily);
        void ApplyFontSizeToSelection(string fontSize);
        void ApplyBackgroundColorToSelection(SKColor color);
        void RemoveColorFromSelection();
        void RemoveBackgroundColorFromSelection();
        void RemoveFontFamilyFromSelection();
        void RemoveFontSizeFromSelection();
        void RemoveFormattingFromSelection();
        void DeleteNextToCursor(bool leftward, bool deleteWord);
        void TabKeyPressed(bool leftward);
        void Paste(string text, bool plainTextOnly);
        void PerformUndo();
        void PerformRedo();

        float TotalHeight { get; }
        /// <summary>
        /// A settable DateTime that, by its name, goes with pending changes to the document height
        /// that TotalHeight reports.
        /// </summary>
        DateTime PendingDocumentHeightChangedDateTime { get; set; }
        void MaybeScrollBasedOnCursorLocation();
        void TryCenterSelectionInView(float height);
        /// <summary>
        /// YOffsetFromView and Scale are settable here, while the organizer exposes Scale as
        /// read-only.
        /// </summary>
        float YOffsetFromView { get; set; }
        float Scale { get; set; }
        void Search(string targetString, bool searchTags, bool caseSensitive, bool wholeWordsOnly);
        void SearchWithRegEx(string regExString, bool searchTags, bool caseSensitive);
        void SelectSearch(SearchDirection searchDirection);
        void ClearSearch();
        int SearchResultCount { get; }
        bool IsSearchActive { get; }

    }
}
