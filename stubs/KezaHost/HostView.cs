// Stand-in for the WPF host view (Keza.Windows/src/KezaWrapperView.cs and KezaCanvasView.cs), which
// can't run on Linux. A plain host with no screen: it creates and starts an organizer as KezaWrapperView
// does; animation handlers run when the caller advances a frame, and then each canvas asked to redraw
// draws its sheet into an SKBitmap; work sent to the main thread runs at once on the thread that made the
// host, and from any other thread is queued and run at the start of the next frame, as the WPF dispatcher
// runs it between renders; the visible rect, the document height and the last link opened are kept.
// Nothing more than the organizers need.
using System;
using System.Collections.Generic;
using System.Threading;
using Keza.Model;
using Keza.View;
using SkiaSharp;

namespace Keza.Host
{
	public class HostCanvasView : IKezaCanvasView
	{
		public IKezaSheet KezaSheet { get; set; }
		public string DebugInfo { get; set; }
		public SKRect RequestedLocation { get; private set; }

		public SKRect Location
		{
			get { return RequestedLocation; }
			set { RequestedLocation = value; }
		}

		public bool NeedsDisplay { get; private set; }
		public SKBitmap Bitmap { get; private set; }

		public void SetNeedsDisplay(SKRect dirtyRect)
		{
			NeedsDisplay = true;
		}

		/// <summary>
		/// Draws the sheet as KezaCanvasView's paint handler does, into a bitmap of the canvas's size.
		/// </summary>
		public void Draw()
		{
			NeedsDisplay = false;
			Bitmap?.Dispose();
			Bitmap = new SKBitmap(Math.Max(1, (int)Location.Width), Math.Max(1, (int)Location.Height));
			using (SKCanvas canvas = new SKCanvas(Bitmap))
			{
				canvas.Scale(KezaSheet.Scale);
				float yOffset = Location.Top / KezaSheet.Scale - KezaSheet.YOffsetFromView;
				canvas.Translate(0, -yOffset);
				SKRect clipRect = new SKRect(0, yOffset, Bitmap.Width / KezaSheet.Scale, yOffset + Bitmap.Height / KezaSheet.Scale);
				KezaSheet.Draw(canvas, clipRect, false, false, false, false, out _);
			}
		}
	}

	public class HostView : IKezaWrapperView
	{
		private readonly List<EventHandler> animationHandlers = new List<EventHandler>();
		private readonly Queue<Action> mainThreadActions = new Queue<Action>();
		private readonly Thread mainThread = Thread.CurrentThread;
		private readonly float viewportWidth;
		private readonly float viewportHeight;
		private SKRect visibleRect;

		public HostView(KezaOrganizerType kezaOrganizerType, int width, int height)
		{
			KezaPreferences.ShowMarkedTextWithUnderline = true;
			viewportWidth = width;
			viewportHeight = height;

			switch (kezaOrganizerType)
			{
			case KezaOrganizerType.Simple:
				KezaOrganizer = new SimpleKezaOrganizer(this);
				break;

			case KezaOrganizerType.Borderless:
				KezaOrganizer = new BorderlessKezaOrganizer(this);
				break;

			case KezaOrganizerType.AutoScaling:
				KezaOrganizer = new AutoScalingKezaOrganizer(this);
				break;

			case KezaOrganizerType.MultiColumn:
				KezaOrganizer = new MultiColumnKezaOrganizer(this);
				break;

			case KezaOrganizerType.SingleLine:
				KezaOrganizer = new SingleLineKezaOrganizer(this);
				break;

			default:
				throw new Exception($"Unexpected KezaOrganizerType {kezaOrganizerType}");
			}
		}

		public IKezaOrganizer KezaOrganizer { get; private set; }
		public List<HostCanvasView> Canvases { get; } = new List<HostCanvasView>();
		public float DocumentHeight { get; private set; }
		public string LastLinkOpened { get; private set; }

		public float BorderWidth { get; set; }
		public float Height => DocumentHeight;
		public float VisibleHeight => viewportHeight;
		public float SkiaToLogicalScale => 1;
		public float UiToLogicalScale => 1;
		public bool FocusOnInit { get; set; }
		public bool HasFocus => true;
		public bool HasKeyboardFocus => true;
		public bool ShowCursorWhenNotFocussed => false;
		public bool IsPointerDown => false;
		public bool UseCmdKeyToOpenLinks => false;
		public bool IsReady { get; private set; }
		public ClickHandler ContextMenuOverride { get; set; }

		public event EventHandler<PointerEventArgs> PointerDowned;
		public event EventHandler<PointerEventArgs> PointerMoved;
		public event EventHandler<DocumentHeightChangedEventArgs> DocumentHeightChanged;
		public event EventHandler<NativeKeyEventArgs> KeyPressed;
		public event EventHandler<LinkSelectedEventArgs> LinkSelected;

		/// <summary>
		/// Starts the organizer in KezaWrapperView.Init's order: size, visible rect, colours, focus.
		/// </summary>
		public void Init()
		{
			if (IsReady)
			{
				return;
			}
			KezaOrganizer.OnResized((int)viewportWidth, (int)viewportHeight);
			UpdateVisibleRect();
			UpdateColors();
			KezaOrganizer.HasKeyboardFocus_Internal = HasKeyboardFocus;
			IsReady = true;
		}

		/// <summary>
		/// One rendered frame: the queued main-thread work runs, every animation handler runs once, then
		/// each canvas asked to redraw draws.
		/// </summary>
		public void AdvanceFrame()
		{
			Action[] actions;
			lock (mainThreadActions)
			{
				actions = mainThreadActions.ToArray();
				mainThreadActions.Clear();
			}
			foreach (Action action in actions)
			{
				action();
			}
			EventHandler[] eventHandlers;
			lock (animationHandlers)
			{
				eventHandlers = animationHandlers.ToArray();
			}
			foreach (EventHandler eventHandler in eventHandlers)
			{
				eventHandler(this, EventArgs.Empty);
			}
			foreach (HostCanvasView kezaCanvasView in Canvases.ToArray())
			{
				if (kezaCanvasView.NeedsDisplay)
				{
					kezaCanvasView.Draw();
				}
			}
		}

		public IKezaCanvasView AddKezaCanvasView(IKezaSheet kezaSheet)
		{
			HostCanvasView kezaCanvasView = new HostCanvasView { KezaSheet = kezaSheet };
			Canvases.Add(kezaCanvasView);
			return kezaCanvasView;
		}

		public void RemoveKezaCanvasView(IKezaCanvasView kezaCanvasView)
		{
			Canvases.Remove((HostCanvasView)kezaCanvasView);
		}

		public void SetKezaCanvasViewFrame(IKezaCanvasView kezaCanvasView, SKRect rect)
		{
			kezaCanvasView.Location = rect;
		}

		public SpellChecker GetSpellChecker()
		{
			return null;
		}

		public SKRect GetVisibleRect()
		{
			return visibleRect;
		}

		public void UpdateVisibleRect()
		{
			visibleRect = new SKRect(visibleRect.Left, visibleRect.Top, visibleRect.Left + viewportWidth, visibleRect.Top + viewportHeight);
		}

		/// <summary>
		/// Scrolls the visible rect as KezaWrapperView's scroll viewer would.
		/// </summary>
		public void EnsureVisible(SKRect rect)
		{
			rect = MathHelper.Scale(rect, KezaOrganizer.Scale);
			if (float.IsNaN(rect.Height) || visibleRect.Contains(rect))
			{
				return;
			}
			float top = rect.Top < visibleRect.Top ? rect.Top : rect.Bottom - visibleRect.Height;
			visibleRect = new SKRect(visibleRect.Left, top, visibleRect.Right, top + visibleRect.Height);
		}

		public void SetDocumentHeight(float height)
		{
			DocumentHeight = height;
			DocumentHeightChanged?.Invoke(this, new DocumentHeightChangedEventArgs(viewportWidth, height));
		}

		public bool OnLinkClicked(string link)
		{
			LinkSelectedEventArgs args = new LinkSelectedEventArgs(link);
			LinkSelected?.Invoke(this, args);
			if (args.Handled)
			{
				return false;
			}
			LastLinkOpened = link;
			return true;
		}

		public void KezaBeginInvokeOnMainThread(Action action)
		{
			if (Thread.CurrentThread != mainThread)
			{
				lock (mainThreadActions)
				{
					mainThreadActions.Enqueue(action);
				}
				return;
			}
			action();
		}

		public void KezaInvokeOnMainThreadAndWait(Action action)
		{
			action();
		}

		public void AddAnimationHandler(EventHandler eventHandler)
		{
			lock (animationHandlers)
			{
				animationHandlers.Add(eventHandler);
			}
		}

		public void RemoveAnimationHandler(EventHandler eventHandler)
		{
			lock (animationHandlers)
			{
				animationHandlers.Remove(eventHandler);
			}
		}

		public void SetDefaultCursor(CursorType cursorType)
		{
		}

		public void SetCursor(CursorType cursorType)
		{
		}

		public void SetFocus()
		{
		}

		public void Shutdown()
		{
		}

		public void UpdateColors()
		{
		}

		public void ShowContextMenu(float x, float y, TextPosition textPosition)
		{
		}

		public void Cut()
		{
		}

		public void Copy(bool textOnly)
		{
		}

		public void Paste(bool textOnly)
		{
		}

		public void Print(Theme theme)
		{
		}
	}
}
