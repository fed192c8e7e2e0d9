/*
 * Declares the host view around the organizer. It creates and removes a canvas view for each
 * sheet, sets their frames, tracks the visible rect and document height, and handles focus,
 * cursors, clipboard, context menu, printing and animation handlers. It also runs actions on the
 * main thread. Init and Shutdown bracket its use, and IsReady reports readiness.
 */
using System;
using Keza.Model;
using SkiaSharp;

namespace Keza.View
{
    public interface IKezaWrapperView
    {
        IKezaOrganizer KezaOrganizer { get; }
        float BorderWidth { get; set; }


        /// <summary>
        /// Creates a canvas view for a given sheet and returns it, so it can later be passed to
        /// SetKezaCanvasViewFrame and RemoveKezaCanvasView.
        /// </summary>
        IKezaCanvasView AddKezaCanvasView(IKezaSheet kezaSheet);
        void RemoveKezaCanvasView(IKezaCanvasView kezaCanvasView);
        void SetKezaCanvasViewFrame(IKezaCanvasView kezaCanvasView, SKRect rect);
        SpellChecker GetSpellChecker();
        SKRect GetVisibleRect();
        float Height { get; }
        float VisibleHeight { get; }

        void UpdateVisibleRect();
        void EnsureVisible(SKRect rect);

        void SetDocumentHeight(float height);
        bool OnLinkClicked(string link);


        /// <summary>
        /// The first queues the action and returns, while the second waits until the action has run
        /// on the main thread.
        /// </summary>
        void KezaBeginInvokeOnMainThread(Action action);
        void KezaInvokeOnMainThreadAndWait(Action action);

        /// <summary>
        /// Two factors that convert Skia units and UI units into logical units.
        /// </summary>
        float SkiaToLogicalScale { get; }
        float UiToLogicalScale { get; }

        void SetDefaultCursor(CursorType cursorType);
        void SetCursor(CursorType cursorType);

        bool FocusOnInit { get; set; }
        void SetFocus();
        bool HasFocus { get; }
        bool HasKeyboardFocus { get; }
        bool ShowCursorWhenNotFocussed { get; }

        bool IsPointerDown { get; }
        bool UseCmdKeyToOpenLinks { get; }

        bool IsReady { get; }

        void Init();
        void Shutdown();

        event EventHandler<PointerEventArgs> PointerDowned;
        event EventHandler<PointerEventArgs> PointerMoved;
        event EventHandler<DocumentHeightChangedEventArgs> DocumentHeightChanged;

        event EventHandler<NativeKeyEventArgs> KeyPressed;
        event EventHandler<LinkSelectedEventArgs> LinkSelected;
        void Cut();
        void Copy(bool textOnly);
        void Paste(bool textOnly);

        /// <summary>
        /// Uses the same x, y and text position parameters as ShowContextMenu.
        /// </summary>
        ClickHandler ContextMenuOverride { get; set; }
        void UpdateColors();
        void ShowContextMenu(float x, float y, TextPosition textPosition);

        void Print (Theme theme);

        void AddAnimationHandler(EventHandler eventHandler);
        void RemoveAnimationHandler(EventHandler eventHandler);
    }
}
