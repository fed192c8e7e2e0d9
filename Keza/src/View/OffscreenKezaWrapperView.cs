/*
 * Implements IKezaWrapperView with no on-screen window behind it. It holds the organizer passed
 * in, reports a scale of 1 for both conversions, an empty visible rect and no spell checker, and
 * becomes ready once Init runs. Most other members throw NotImplementedException, and its events
 * are never raised, so code driving this view must keep to the members that return.
 */
using System;
using Keza.Model;
using SkiaSharp;

namespace Keza.View
{
	public class OffscreenKezaWrapperView : IKezaWrapperView
	{
		public OffscreenKezaWrapperView(IKezaOrganizer kezaOrganizer)
		{
			KezaOrganizer = kezaOrganizer;
		}

		/// <summary>
		/// Set only by the constructor; the private setter keeps it fixed for the object's life.
		/// </summary>
		public IKezaOrganizer KezaOrganizer { get; private set; }

		/// <summary>
		/// This and the layout and input queries below throw on access, so any caller reading them
		/// fails at runtime.
		/// </summary>
		public float BorderWidth {
			get {
				throw new NotImplementedException();
			}
			set {
				throw new NotImplementedException();
			}
		}
		public float Height {
			get { throw new NotImplementedException(); }
		}

		public bool IsPointerDown {
			get { throw new NotImplementedException(); }
		}

		public bool UseCmdKeyToOpenLinks {
			get { throw new NotImplementedException(); }
		}

		public float VisibleHeight {
			get { throw new NotImplementedException(); }
		}

		/// <summary>
		/// False until Init runs; Shutdown does not reset it.
		/// </summary>
		public bool IsReady { get; private set; }

		/// <summary>
		/// Declared to satisfy the interface but never raised here, so subscribers receive nothing.
		/// </summary>
		public event EventHandler<DocumentHeightChangedEventArgs> DocumentHeightChanged;
		public event EventHandler<PointerEventArgs> PointerDowned;
		public event EventHandler<PointerEventArgs> PointerMoved;
		public event EventHandler<NativeKeyEventArgs> KeyPressed;
		public event EventHandler<LinkSelectedEventArgs> LinkSelected;

		public IKezaCanvasView AddKezaCanvasView(IKezaSheet kezaSheet) {
			throw new NotImplementedException();
		}

		public void EnsureVisible(SKRect rect) {
			throw new NotImplementedException();
		}

		/// <summary>
		/// Both scales are 1, so skia, UI and logical units coincide: a 100-unit rect stays 100
		/// logical units.
		/// </summary>
		public float SkiaToLogicalScale {
			get { return 1; }
		}

		public float UiToLogicalScale
		{
			get { return 1; }
		}

		public bool FocusOnInit { get; set; }

		public ClickHandler ContextMenuOverride {
			get {
				throw new NotImplementedException();
			}
			set {
				throw new NotImplementedException();
			}
		}

		public bool HasFocus {
			get {
				throw new NotImplementedException();
			}
		}

		public bool HasKeyboardFocus {
			get {
				throw new NotImplementedException();
			}
		}

		public bool ShowCursorWhenNotFocussed {
			get {
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Returns null rather than throwing, so callers must cope with having no spell checker.
		/// </summary>
		public SpellChecker GetSpellChecker() {
			return null;
		}

		public SKRect GetVisibleRect() {
			return SKRect.Empty;
		}

		public void KezaBeginInvokeOnMainThread(Action action) {
			throw new NotImplementedException();
		}

		public void KezaInvokeOnMainThreadAndWait(Action action) {
			throw new NotImplementedException();
		}

		public bool OnLinkClicked(string link) {
			throw new NotImplementedException();
		}

		public void RemoveKezaCanvasView(IKezaCanvasView kezaCanvasView) {
			throw new NotImplementedException();
		}

		public void SetCursor(CursorType cursorType) {
			throw new NotImplementedException();
		}

		public void SetDefaultCursor(CursorType cursorType) {
			throw new NotImplementedException();
		}

		public void SetDocumentHeight(float height) {
			throw new NotImplementedException();
		}

		public void SetKezaCanvasViewFrame(IKezaCanvasView kezaCanvasView, SKRect rect) {
			throw new NotImplementedException();
		}

		public void Init() {
			IsReady = true;
		}

		/// <summary>
		/// Shutdown and UpdateColors do nothing, so calling them here has no effect.
		/// </summary>
		public void Shutdown() {
		}

		public void UpdateVisibleRect() {
			throw new NotImplementedException();
		}

		public void UpdateColors() {
		}

		public void SetFocus() {
			throw new NotImplementedException();
		}

    public void ShowContextMenu(float x, float y, TextPosition textPosition) {
      throw new NotImplementedException();
    }

    public void Print(Theme theme) {
      throw new NotImplementedException();
    }

    public void Cut() {
      throw new NotImplementedException();
    }

    public void Copy(bool textOnly) {
      throw new NotImplementedException();
    }

    public void Paste(bool textOnly) {
      throw new NotImplementedException();
    }

		/// <summary>
		/// Handlers are neither stored nor invoked, so animation callbacks never fire.
		/// </summary>
		public void AddAnimationHandler(EventHandler eventHandler) {}
		public void RemoveAnimationHandler(EventHandler eventHandler) {}
	}
}
