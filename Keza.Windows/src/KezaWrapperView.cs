/*
 * Hosts an editable document surface inside a WPF Canvas and translates WPF input, clipboard,
 * drag-and-drop, focus, scrolling, cursors, context menus, printing and dispatching into calls on
 * a layout organizer chosen at construction. Mouse, key, text and drag events become pointer,
 * cursor and editing calls on KezaOrganizer, which in turn calls back here to add, position and
 * remove child canvas views, scroll a rectangle into view and set the document height. The scroll
 * viewer, the cached visible rectangle and the canvas view pools are shared across these paths,
 * and one static spell checker is shared by every instance. Init must run after construction to
 * hook scroll, size and focus events and push the first size; Shutdown detaches those hooks.
 */
using Keza.View;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Keza.Windows
{
	/// <summary>
	/// Child canvas views are added to Children and positioned by the organizer through
	/// SetKezaCanvasViewFrame; the optional border rectangle is also a child.
	/// </summary>
	public class KezaWrapperView : Canvas, IKezaWrapperView
	{
		#region Constants

		/// <summary>
		/// Static logger shared by all instances, used for rejected links, PDF export progress and
		/// printing errors.
		/// </summary>
		private static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("Keza.Windows.KezaWrapperView");

		#endregion // Constants		

		#region Fields

		/// <summary>
		/// Static, so every wrapper view in the process shares one checker; it is created on the
		/// first GetSpellChecker call, and ShowContextMenu reads this field directly.
		/// </summary>
		private static SpellChecker spellChecker;

		/// <summary>
		/// Canvas views handed out to the organizer; AddKezaCanvasView and RemoveKezaCanvasView
		/// move views between this list and the storage list below instead of discarding them.
		/// </summary>
		private List<KezaCanvasView> canvasesInUse = new List<KezaCanvasView>();
		private List<KezaCanvasView> canvasesInStorage = new List<KezaCanvasView>();
		/// <summary>
		/// Viewport of the scroll viewer in content coordinates, refreshed by UpdateVisibleRect; it
		/// stays at its default when there is no scroll viewer.
		/// </summary>
		private SKRect visibleRect;

		public EventHandler EnableImeSupportChanged;
		internal bool EnableImeSupport = true;

		private IME.ImeSupport imeSupport;

		public EventHandler ReadOnlyRangesChanged;

		#endregion // Fields

		#region Static Properties

		/// <summary>
		/// When still null on the first GetSpellChecker call, this is filled with the entry
		/// assembly's folder.
		/// </summary>
		public static string AppBaseDir = null;
		/// <summary>
		/// Read only when the shared spell checker is created, so changing it later does not affect
		/// an existing checker.
		/// </summary>
		public static string SpellingLanguage = null;

		#endregion // Static Properties		

		#region Constructor

		public KezaWrapperView(KezaOrganizerType kezaOrganizerType, ScrollViewer scrollViewer)
		{
			// This is a static preference, so constructing any wrapper view turns marked-text
			// underlining on for the whole process.
			KezaPreferences.ShowMarkedTextWithUnderline = true;

			// May be null; the scrolling paths test for it or use null-conditional calls before
			// touching it.
			this.scrollViewer = scrollViewer;

			// The organizer type fixes the layout behaviour for the life of the view; an unknown
			// value throws, so KezaOrganizer is never left null after construction.
			switch (kezaOrganizerType)
			{
			case KezaOrganizerType.Simple:
				KezaOrganizer = new Keza.View.SimpleKezaOrganizer(this);
				break;

			case KezaOrganizerType.Borderless:
				KezaOrganizer = new Keza.View.BorderlessKezaOrganizer(this);
				break;

			case KezaOrganizerType.AutoScaling:
				KezaOrganizer = new Keza.View.AutoScalingKezaOrganizer(this);
				break;

			case KezaOrganizerType.MultiColumn:
				KezaOrganizer = new Keza.View.MultiColumnKezaOrganizer(this);
				break;

			case KezaOrganizerType.SingleLine:
				KezaOrganizer = new Keza.View.SingleLineKezaOrganizer(this);
				break;

			default:
				throw new Exception($"Unexpected KezaOrganizerType {kezaOrganizerType}");
			}

			// Focusable is required for this Canvas to receive keyboard events, and ClipToBounds
			// keeps child canvases and the border from drawing outside the view.
			Cursor = Cursors.IBeam;
			FocusVisualStyle = null;
			Focusable = true;
			ClipToBounds = true;
			VerticalAlignment = VerticalAlignment.Top;

			// Needs KezaOrganizer to be set first because a nonzero border reads its colours; with
			// the initial zero width and no rectangle this call changes nothing.
			UpdateBorder();
			SetupSystemCommands();

			AllowDrop = true;
			DragDrop.AddDropHandler(this, OnDropped);
			DragDrop.AddDragEnterHandler(this, OnDragEnter);
			DragDrop.AddDragLeaveHandler(this, OnDragLeave);
			DragDrop.AddDragOverHandler(this, OnDragOver);
		}

		/// <summary>
		/// Showing the caret while a drag is over the view lets the user see where the drop will
		/// land even without focus.
		/// </summary>
		private void OnDragEnter(object sender, DragEventArgs e)
		{
			ShowCursorWhenNotFocussed = true;
		}

		private void OnDragLeave(object sender, DragEventArgs e)
		{
			ShowCursorWhenNotFocussed = false;
		}

		private void OnDragOver(object sender, DragEventArgs e)
		{
			ShowDragFeedback(e);
		}

		/// <summary>
		/// The drag position is converted to this view's coordinates before the organizer moves the
		/// drop caret.
		/// </summary>
		private void ShowDragFeedback(DragEventArgs e)
		{
			Point p = e.GetPosition(this);
			KezaOrganizer.OnPointerDrag((float)p.X, (float)p.Y);
		}

		/// <summary>
		/// Formats are tried in a fixed priority: bitmap, then URL, then file list, then plain
		/// string, and only the first match is pasted. The URL case reads the String payload rather
		/// than the URL format itself.
		/// </summary>
		private void OnDropped(object sender, DragEventArgs e)
		{
			ShowCursorWhenNotFocussed = false;

			string[] formats = e.Data.GetFormats();

			if (formats.Contains("System.Drawing.Bitmap"))
			{
				SKBitmap image = (e.Data.GetData("System.Drawing.Bitmap") as System.Drawing.Bitmap).ToSKBitmap();
				KezaOrganizer.Paste(image);
			}
			else if (formats.Contains("UniformResourceLocator"))
			{
				string url = e.Data.GetData("System.String") as string;
				KezaOrganizer.Paste(url, false);
			}
			else if (formats.Contains("FileDrop"))
			{
				string[] fileList = e.Data.GetData("FileDrop") as string[];

				if (fileList != null)
				{
					// Each dropped path is followed by a newline, so two files a and b paste as a,
					// newline, b, newline, each on its own line.
					foreach (string file in fileList)
					{
						KezaOrganizer.Paste(file, false);
						KezaOrganizer.Paste("\n", false);
					}
				}
			}
			else if (formats.Contains("System.String"))
			{
				string text = e.Data.GetData("System.String") as string;
				KezaOrganizer.Paste(text, false);
			}
		}

		/// <summary>
		/// Binds the standard application commands so their usual keyboard shortcuts reach this
		/// view.
		/// </summary>
		private void SetupSystemCommands()
		{
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut, (o, a) => Cut()));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, (o, a) => Copy(false)));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, (o, a) => Paste(false)));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, (o, a) => KezaOrganizer.PerformUndo()));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, (o, a) => KezaOrganizer.PerformRedo()));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, (o, a) =>
			{
				// Select All moves to the start without extending, then to the end while
				// extending, which selects the whole document.
				KezaOrganizer.MoveCursor(MoveCursorCommand.StartOfDocument, false, false);
				KezaOrganizer.MoveCursor(MoveCursorCommand.EndOfDocument, true, false);
			}));
		}

		#endregion // Constructor

		/// <summary>
		/// Assigned only in the constructor.
		/// </summary>
		public Keza.View.IKezaOrganizer KezaOrganizer { get; private set; }

		/// <summary>
		/// Exists only while BorderWidth is nonzero; UpdateBorder creates and removes it.
		/// </summary>
		private Rectangle borderRectangle;
		public float BorderWidth
		{
			get
			{
				return borderWidth;
			}
			set
			{
				// Equal values return early so the border is not rebuilt needlessly.
				if (value == borderWidth)
				{
					return;
				}
				borderWidth = value;
				UpdateBorder();
			}
		}

		private float borderWidth = 0;

		/// <summary>
		/// Adds, restyles or removes the border rectangle to match BorderWidth. The brush is
		/// rebuilt on each call so a theme change through UpdateColors takes effect, and the
		/// rectangle is resized to the current actual size, which is why size changes call this
		/// again.
		/// </summary>
		private void UpdateBorder()
		{
			// Don't update with incorrect width.
			if (ActualWidth < BorderWidth)
			{
				return;
			}

			if (BorderWidth == 0)
			{
				if (borderRectangle != null)
				{
					Children.Remove(borderRectangle);
					borderRectangle = null;
				}
			}
			else
			{
				if (borderRectangle == null)
				{
					borderRectangle = new Rectangle();
					Children.Add(borderRectangle);
				}

				// Color.FromRgb yields an opaque colour, so any alpha in the theme's border colour
				// is not used.
				borderRectangle.Stroke = new SolidColorBrush(Color.FromRgb(
					KezaOrganizer.KezaColors.Border.Red,
					KezaOrganizer.KezaColors.Border.Green,
					KezaOrganizer.KezaColors.Border.Blue));
				borderRectangle.StrokeThickness = BorderWidth;
				borderRectangle.Width = ActualWidth;
				borderRectangle.Height = ActualHeight;
			}
		}

		#region IKezaWrapperView

		/// <summary>
		/// Safe to call more than once: after the first call it only applies FocusOnInit. The IME
		/// helper is created before the focus handlers are attached because those handlers call
		/// into it.
		/// </summary>
		public void Init()
		{
			if (IsReady)
			{
				if (FocusOnInit)
				{
					Focus();
				}
				return;
			}

			imeSupport = new IME.ImeSupport(this);
			if (scrollViewer != null)
			{
				scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
				scrollViewer.MouseLeftButtonDown += ScrollViewer_MouseLeftButtonDown;
			}
			SizeChanged += KezaWrapperView_SizeChanged;

			// SizeChanged only reports later changes, so the current size is pushed once here.
			KezaOrganizer.OnResized((int)ActualWidth, (int)ActualHeight);

			UpdateVisibleRect();
			UpdateColors();
			// Seeds the organizer's focus flag because the Got/Lost handlers below only report
			// changes.
			KezaOrganizer.HasKeyboardFocus_Internal = HasKeyboardFocus;

			GotKeyboardFocus += KezaWrapperView_GotKeyboardFocus;
			LostKeyboardFocus += KezaWrapperView_LostKeyboardFocus;

			// Set after all hooks are in place, so a repeated Init only refocuses.
			IsReady = true;
			
			if (FocusOnInit)
			{
				Focus();
			}
		}

		/// <summary>
		/// Keeps the organizer's focus flag and the IME state in step with WPF keyboard focus.
		/// </summary>
		private void KezaWrapperView_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			KezaOrganizer.HasKeyboardFocus_Internal = false;
			imeSupport.OnLostKeyboardFocus(e);
		}

		private void KezaWrapperView_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			KezaOrganizer.HasKeyboardFocus_Internal = true;
			imeSupport.OnGotKeyboardFocus(e);
		}

		/// <summary>
		/// Releases the capture taken in OnMouseDown so later moves outside the view stop arriving
		/// here.
		/// </summary>
		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			ReleaseMouseCapture();
			Point p = e.GetPosition(this);
			KezaOrganizer.OnPointerUp((float)p.X, (float)p.Y);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			Point p = e.GetPosition(this);
			// Modifier state is sampled from the keyboard at the moment of the move, not from the
			// event.
			KezaOrganizer.OnPointerMoved((float)p.X, (float)p.Y, Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift),
				Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl),
				Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt),
				Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin), false);

			// Raised after the organizer has processed the move, so listeners can observe it but
			// not prevent it.
			PointerMoved?.Invoke(this, new Keza.View.PointerEventArgs((float)p.X, (float)p.Y));
		}

		#endregion // IKezaWrapperView

		#region IKezaHost

		public void SetFocus()
		{
			Keyboard.Focus(this);
		}

		/// <summary>
		/// When the document is shorter than the viewport, clicks in the empty scroll area below
		/// the canvas (Y past Height) are forwarded as presses on this view. While Height is still
		/// unset (NaN) the comparison is false and nothing is forwarded.
		/// </summary>
		private void ScrollViewer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Point p = e.GetPosition(this);
			if (p.Y > Height)
			{
				OnMouseDown(e);
			}
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			// Focus and capture come first so keys go to this view and drag-selection keeps
			// receiving moves outside its bounds.
			SetFocus();
			CaptureMouse();

			Point p = e.GetPosition(this);
			int button;
			// Left is checked first, so with left and right both down the press counts as left
			// (0); right is 1 and any other button is 2.
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				button = 0;
			}
			else if (e.RightButton == MouseButtonState.Pressed)
			{
				button = 1;
			}
			else
			{
				button = 2;
			}

			View.PointerEventArgs pointerDownEventArgs = new Keza.View.PointerEventArgs((float)p.X, (float)p.Y);
			// Listeners may set Handled to keep the press away from the organizer.
			PointerDowned?.Invoke(this, pointerDownEventArgs);

			if (!pointerDownEventArgs.Handled)
			{
				pointerDownEventArgs.Handled = true;
				KezaOrganizer.OnPointerDown((float)p.X, (float)p.Y, e.ClickCount, button, Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift),
					Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl),
					Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt), Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin), false, out _);
			}
		}

		/// <summary>
		/// Only modifier releases are handled: a synthetic pointer move gives the organizer the new
		/// modifier state without the mouse moving. Other keys stay unhandled.
		/// </summary>
		protected override void OnKeyUp(KeyEventArgs e)
		{
			switch (e.Key)
			{
			case Key.LeftShift:
			case Key.RightShift:
			case Key.LeftAlt:
			case Key.RightAlt:
			case Key.LeftCtrl:
			case Key.RightCtrl:
			case Key.LWin:
			case Key.RWin:
				{
					Point p = Mouse.GetPosition(this);
					KezaOrganizer.OnPointerMoved((float)p.X, (float)p.Y, Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift),
						Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl),
						Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt),
						Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin), false);
					e.Handled = true;
				}
				return;
			}
		}

		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			// The base call runs first so class handlers can claim the input before it is
			// inserted.
			base.OnTextInput(e);
			if (!e.Handled)
			{
				// Escape (27) and backspace (8) arrive here as text too; backspace is handled as a
				// key in OnKeyDown, so these are dropped rather than inserted.
				if (string.IsNullOrEmpty(e.Text) || e.Text == ((char)27).ToString() /* Escape */ || e.Text == ((char)8).ToString() /* backspace */)
				{
					return;
				}
				KezaOrganizer.InsertTextReplacingSelection(e.Text);
				e.Handled = true;
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			Keza.View.NativeKeyEventArgs nativeKeyEventArgs = new Keza.View.NativeKeyEventArgs(e);
			// External KeyPressed handlers see each key first and can consume it entirely.
			KeyPressed?.Invoke(this, nativeKeyEventArgs);

			if (nativeKeyEventArgs.Handled)
			{
				e.Handled = true;
				return;
			}

			// Shift and Ctrl are sampled once and used by every case below.
			bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
			bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

			MoveCursorCommand moveCursorCommand;

			switch (e.Key)
			{
			case Key.LeftShift:
			case Key.RightShift:
			case Key.LeftAlt:
			case Key.RightAlt:
			case Key.LeftCtrl:
			case Key.RightCtrl:
			case Key.LWin:
			case Key.RWin:
				{
					// Modifier presses behave like OnKeyUp: a synthetic pointer move reports the
					// new modifier state.
					e.Handled = true;
					Point p = Mouse.GetPosition(this);
					KezaOrganizer.OnPointerMoved((float)p.X, (float)p.Y, Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift),
						Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl),
						Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt),
						Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin), false);
				}
				return;

				// Keep the below in sync with other implementations
			case Key.Back:
				e.Handled = true;
				// Back and Delete differ only in the first argument; Ctrl is passed through
				// unchanged as the second.
				KezaOrganizer.DeleteNextToCursor(true, ctrl);
				return;

			case Key.Delete:
				e.Handled = true;
				KezaOrganizer.DeleteNextToCursor(false, ctrl);
				return;

			case Key.Tab:
				e.Handled = true;
				// In single-line documents Tab acts like a form field and moves focus forward, or
				// backward with Shift; multi-line documents pass it to the organizer.
				if (KezaOrganizer.Document.IsSingleLine)
				{
					if (!shift)
					{
						MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
					}
					else
					{
						MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
					}
				}
				else
				{
					KezaOrganizer.TabKeyPressed(shift);
				}
				return;

			default:
				// Unmapped keys return None and stay unhandled so they can bubble to parents.
				moveCursorCommand = GetMoveCursorCommand(e);
				if (moveCursorCommand != MoveCursorCommand.None)
				{
					e.Handled = true;
					KezaOrganizer.MoveCursor(moveCursorCommand, shift, true);
				}
				return;
			}
		}

		public bool HasFocus => IsFocused;
		public bool HasKeyboardFocus => IsKeyboardFocused;

		/// <summary>
		/// Paste priority is files, then, unless textOnly, HTML and image, then text. HTML that
		/// only wraps an image while a real image is also on the clipboard falls through to the
		/// image paste. textOnly skips HTML and images and strips markdown from the text.
		/// </summary>
		public void Paste(bool textOnly)
		{
			if (WindowsClipboardHelper.AreFilesAvailable())
			{
				// Each clipboard path is pasted on its own line, as with dropped files.
				foreach (string clipboardFile in WindowsClipboardHelper.GetClipboardFiles())
				{
					KezaOrganizer.Paste(clipboardFile, false);
					KezaOrganizer.Paste("\n", false);
				}
			}
			else
			{
				if (!textOnly)
				{
					if (WindowsClipboardHelper.IsHtmlAvailable())
					{
						string html = WindowsClipboardHelper.GetClipboardHtml();

						// If we just have an image, make it easy to paste into documents
						if (WindowsClipboardHelper.IsImageAvailable() && Core.HtmlConverter.IsHtmlImageOnly(html))
						{
						}
						else
						{
							KezaOrganizer.PasteHtml(html);
							return;
						}
					}

					if (WindowsClipboardHelper.IsImageAvailable())
					{
						SKBitmap bitmap = WindowsClipboardHelper.GetClipboardImage();
						KezaOrganizer.Paste(bitmap);
						return;
					}
				}

				if (WindowsClipboardHelper.IsTextAvailable())
				{
					string text = WindowsClipboardHelper.GetClipboardText();
					if (textOnly)
					{
						text = KezaUtilities.ConvertMarkdownToText(text);
					}
					KezaOrganizer.Paste(text, textOnly);
				}
			}
		}

		/// <summary>
		/// Copies, then replaces the selection with an empty string; nothing happens without a
		/// selection.
		/// </summary>
		public void Cut()
		{
			if (KezaOrganizer.CursorState.SelectionExists)
			{
				Copy(false);
				KezaOrganizer.InsertTextReplacingSelection("");
			}
		}

		/// <summary>
		/// Only the selected range is copied. Non-markdown documents copy the raw text; markdown
		/// documents either strip formatting when textOnly or, when the selection is a markdown
		/// image, also put the image bitmap on the clipboard.
		/// </summary>
		public void Copy(bool textOnly)
		{
			if (KezaOrganizer.CursorState.SelectionExists)
			{
				string text = KezaOrganizer.Document.GetTextRange(KezaOrganizer.CursorState.SelectionStart, KezaOrganizer.CursorState.SelectionEnd);

				if (KezaOrganizer.Document.IsMarkdown)
				{
					if (textOnly)
					{
						text = KezaUtilities.ConvertMarkdownToText(text);
						WindowsClipboardHelper.SetClipboardText(text);
					}
					else
					{
						if (Keza.Model.MarkdownParseUtilities.IsMarkdownImage(text))
						{
							// Copy the markdown and the image. This allows images to be pasted into other places, such
							// as web page editors, and still maintain the image information and not lose any quality.
							Keza.Model.MarkdownParseUtilities.FindImageAddresses(text, (index, address) =>
							{
								// Image addresses are resolved relative to the document's parent
								// folder; the image is released after use whether it loaded or
								// not.
								Keza.Model.KezaImage kezaImage = Keza.Model.KezaImageManager.Instance.GetImageForAddress(address, KezaOrganizer.Document.PathToParentFolder);
								if (kezaImage.IsLoaded)
								{
									// The bitmap is rendered at the image's own width and height,
									// and disposed once it has been placed on the clipboard.
									using (var bitmap = kezaImage.GetScaledBitmap(kezaImage.ImageWidth, kezaImage.ImageHeight))
									{
										WindowsClipboardHelper.SetClipboardTextAndImage(text, bitmap);
									}
								}
								else
								{
									WindowsClipboardHelper.SetClipboardText(text);
								}
								kezaImage.Release();
							});
						}
						else
						{
							WindowsClipboardHelper.SetClipboardText(text);
						}
					}
				}
				else
				{
					WindowsClipboardHelper.SetClipboardText(text);
				}
			}
		}

		/// <summary>
		/// Not a pure lookup: Ctrl+Up/Down and PageUp/PageDown also scroll before returning. For
		/// example, Ctrl+Down at offset 200 with a row height of 20 scrolls to 220 and still moves
		/// the cursor down one line.
		/// </summary>
		private MoveCursorCommand GetMoveCursorCommand(KeyEventArgs e)
		{
			bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

			switch (e.Key)
			{
			case Key.Left:
				if (ctrl)
				{
					return MoveCursorCommand.LeftWord;
				}
				else
				{
					return MoveCursorCommand.LeftCharacter;
				}

			case Key.Right:
				if (ctrl)
				{
					return MoveCursorCommand.RightWord;
				}
				else
				{
					return MoveCursorCommand.RightCharacter;
				}

			case Key.Down:
				if (ctrl)
				{
					scrollViewer?.ScrollToVerticalOffset(scrollViewer.VerticalOffset + KezaOrganizer.NormalRowHeight);
					return MoveCursorCommand.DownLine;
				}
				else
				{
					return MoveCursorCommand.DownLine;
				}

			case Key.Up:
				if (ctrl)
				{
					scrollViewer?.ScrollToVerticalOffset(scrollViewer.VerticalOffset - KezaOrganizer.NormalRowHeight);
					return MoveCursorCommand.UpLine;
				}
				else
				{
					return MoveCursorCommand.UpLine;
				}

			case Key.Home:
				if (ctrl)
				{
					return MoveCursorCommand.StartOfDocument;
				}
				else
				{
					return MoveCursorCommand.StartOfLine;
				}

			case Key.End:
				if (ctrl)
				{
					return MoveCursorCommand.EndOfDocument;
				}
				else
				{
					return MoveCursorCommand.EndOfLine;
				}

			case Key.PageUp:
				KezaOrganizer.ScrollByPage(-1.0f);
				return MoveCursorCommand.UpPage;

			case Key.PageDown:
				KezaOrganizer.ScrollByPage(1.0f);
				return MoveCursorCommand.DownPage;

			default:
				return MoveCursorCommand.None;
			}
		}

		#endregion // IKezaHost

		#region Private 

		/// <summary>
		/// Null when the view is not hosted in a scroll viewer.
		/// </summary>
		private ScrollViewer scrollViewer;

		/// <summary>
		/// After a scroll the content moved under a still mouse, so the mouse position is converted
		/// from window to screen to this view and passed to the organizer.
		/// </summary>
		private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			UpdateVisibleRect();

			var window = Window.GetWindow(this);
			if (window != null)
			{
				var p = Mouse.GetPosition(window);
				p = window.PointToScreen(p);
				p = PointFromScreen(p);

				KezaOrganizer.BoundsChanged((float)p.X, (float)p.Y);
			}
		}

		private void KezaWrapperView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			KezaOrganizer.OnResized((int)e.NewSize.Width, (int)e.NewSize.Height);
			UpdateBorder();
		}

		#region Widgets

		/// <summary>
		/// Reuses the first stored canvas view when one exists, otherwise creates a new one sharing
		/// this view's scroll viewer.
		/// </summary>
		public Keza.View.IKezaCanvasView AddKezaCanvasView(Keza.View.IKezaSheet kezaSheet)
		{
			KezaCanvasView kezaCanvasView;
			if (canvasesInStorage.Count == 0)
			{
				kezaCanvasView = new KezaCanvasView(scrollViewer);
			}
			else
			{
				kezaCanvasView = canvasesInStorage[0];
				canvasesInStorage.Remove(kezaCanvasView);
			}

			canvasesInUse.Add(kezaCanvasView);

			kezaCanvasView.KezaSheet = kezaSheet;
			Children.Add(kezaCanvasView);

			return kezaCanvasView;
		}

		/// <summary>
		/// With a border, the frame is clipped to the inset bounds; in a 400x300 view with border 2
		/// the bounds are (2,2,398,298), so a frame (0,10,500,50) becomes (2,10,398,50). Right is
		/// then kept no smaller than Left, and Bottom gains one pixel, here to 51.
		/// </summary>
		public void SetKezaCanvasViewFrame(Keza.View.IKezaCanvasView kezaCanvasView, SKRect newFrame)
		{
			if (BorderWidth > 0f)
			{
				SKRect bounds = new SKRect(0, 0, (float)ActualWidth, (float)ActualHeight);
				bounds.Inflate(-BorderWidth, -BorderWidth);
				newFrame.Intersect(bounds);
			}
			
			newFrame.Right = Math.Max(newFrame.Left, newFrame.Left + newFrame.Width);
			newFrame.Bottom = Math.Max(newFrame.Top, newFrame.Top + newFrame.Height + 1);

			// The frame is assigned only when it differs from the view's requested location.
			if (kezaCanvasView.RequestedLocation != newFrame)
			{
				kezaCanvasView.Location = newFrame;
			}
		}

		/// <summary>
		/// Width follows the superview while height is left to SetDocumentHeight.
		/// </summary>
		internal void OnSuperviewResized(Size newSize)
		{
			KezaOrganizer.OnSuperviewResized((int)newSize.Width, (int)newSize.Height);
			Width = newSize.Width;
			UpdateVisibleRect();
			UpdateBorder();
		}

		/// <summary>
		/// The view is moved to storage for reuse by a later AddKezaCanvasView instead of being
		/// discarded.
		/// </summary>
		public void RemoveKezaCanvasView(Keza.View.IKezaCanvasView kezaCanvasView)
		{
			KezaCanvasView cv = kezaCanvasView as KezaCanvasView;
			canvasesInUse.Remove(cv);
			canvasesInStorage.Add(cv);
			Children.Remove(cv);
		}

		/// <summary>
		/// Deferred to the dispatcher so it runs after pending layout; NaN heights mean layout has
		/// not happened, and the request is dropped. Only vertical scrolling is done.
		/// </summary>
		public void EnsureVisible(SKRect rect)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				if ((float.IsNaN(rect.Height)) || (float.IsNaN(visibleRect.Height)))
				{
					return;
				}

				// Converts the document rectangle to view coordinates using the organizer's
				// current scale.
				rect = View.MathHelper.Scale(rect, KezaOrganizer.Scale);

				if (visibleRect.Contains(rect))
				{
					return;
				}
				// A rectangle above the viewport is scrolled to the top edge, otherwise to the
				// bottom edge: with a visible span 100 to 400 (height 300) and a rectangle 450 to
				// 470, the offset becomes 470 minus 300, which is 170.
				if (rect.Top < visibleRect.Top)
				{
					scrollViewer?.ScrollToVerticalOffset(rect.Top);
				}
				else
				{
					scrollViewer?.ScrollToVerticalOffset(rect.Bottom - visibleRect.Height);
				}
			}));
		}

		#endregion // Widgets

		/// <summary>
		/// Lazily creates the shared checker from the entry assembly's folder.
		/// Assembly.GetEntryAssembly can return null, in which case nothing is created, null is
		/// returned and a later call tries again.
		/// </summary>
		public SpellChecker GetSpellChecker()
		{
			if (spellChecker == null)
			{
				Assembly assembly = Assembly.GetEntryAssembly();
				if (assembly != null)
				{
					string folderForAssembly = System.IO.Path.GetDirectoryName(assembly.Location);

					spellChecker = new WindowsSpellChecker();

					if (AppBaseDir == null)
					{
						AppBaseDir = folderForAssembly;
					}
					// The language and base folder are read only here, so they must be set before
					// the first call.
					spellChecker.Init(SpellingLanguage, AppBaseDir, folderForAssembly);
				}
			}
			return spellChecker;
		}

		public event EventHandler<Keza.View.DocumentHeightChangedEventArgs> DocumentHeightChanged;
		public event EventHandler<Keza.View.PointerEventArgs> PointerDowned;
		public event EventHandler<Keza.View.PointerEventArgs> PointerMoved;
		public event EventHandler<Keza.View.NativeKeyEventArgs> KeyPressed;
		public event EventHandler<Keza.View.LinkSelectedEventArgs> LinkSelected;

		public bool IsSelectionReadOnly() { return false; }

		/// <summary>
		/// Built from the content offsets and viewport size; without a scroll viewer the previous
		/// value is kept.
		/// </summary>
		public void UpdateVisibleRect()
		{
			if (scrollViewer != null)
			{
				visibleRect = new SKRect(
					(float)scrollViewer.ContentHorizontalOffset,
					(float)scrollViewer.ContentVerticalOffset,
					(float)scrollViewer.ContentHorizontalOffset + (float)scrollViewer.ViewportWidth,
					(float)scrollViewer.ContentVerticalOffset + (float)scrollViewer.ViewportHeight);
			}
		}

		public SKRect GetVisibleRect()
		{
			return visibleRect;
		}

		/// <summary>
		/// Deferred to the UI thread, so Height and the event change after the call returns.
		/// </summary>
		public void SetDocumentHeight(float height)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				Height = height;
				DocumentHeightChanged?.Invoke(this, new Keza.View.DocumentHeightChangedEventArgs((float)Width, height));
			}));
		}

		float IKezaWrapperView.Height => (float)Height;

		/// <summary>
		/// Inside a ScrollViewer the content presenter's height is the viewport height; otherwise
		/// the view's own Height is used.
		/// </summary>
		public float VisibleHeight
		{
			get
			{
				if (VisualParent is ScrollContentPresenter presenter)
				{
					return (float)presenter.ActualHeight;
				}
				return (float)Height;
			}
		}

		public bool IsPointerDown => Mouse.LeftButton == MouseButtonState.Pressed;
		public bool UseCmdKeyToOpenLinks => false;

		/// <summary>
		/// LinkSelected handlers get first chance; a handled link returns false. Only http, https
		/// and mailto links are launched through the shell, and true is returned only when a launch
		/// was attempted.
		/// </summary>
		public bool OnLinkClicked(string link)
		{
			var args = new Keza.View.LinkSelectedEventArgs(link);
			LinkSelected?.Invoke(this, args);
			if (args.Handled)
			{
				return false;
			}

			if (!IsWebOrMailLink(link))
			{
				logger.Info(WelreLio.Sys.Logging.LogMessage.Create($"Not opening link with unsupported scheme: {link}"));
				return false;
			}

			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true });
			return true;
		}

		private static bool IsWebOrMailLink(string link)
		{
			// The link is trimmed and must parse as an absolute URI, so relative paths are
			// rejected here.
			if (string.IsNullOrWhiteSpace(link) || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out Uri uri))
			{
				return false;
			}

			return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto;
		}

		/// <summary>
		/// Queues the action and returns immediately.
		/// </summary>
		public void KezaBeginInvokeOnMainThread(Action action)
		{
			Dispatcher.BeginInvoke(action);
		}

		/// <summary>
		/// Blocks the caller until the action has run on the UI thread.
		/// </summary>
		public void KezaInvokeOnMainThreadAndWait(Action action)
		{
			Dispatcher.Invoke(action);
		}

		/// <summary>
		/// Returns the DPI scale, for example 1.5 at 144 DPI, and throws if horizontal and vertical
		/// scales differ.
		/// </summary>
		public float SkiaToLogicalScale
		{
			get
			{
				System.Windows.DpiScale dpi = VisualTreeHelper.GetDpi(this);
				if (dpi.DpiScaleX != dpi.DpiScaleY)
				{
					throw new Exception($"Non-square pixels are not supported. DpiScaleX: {dpi.DpiScaleX} DpiScaleY: {dpi.DpiScaleY}");
				}
				return (float)dpi.DpiScaleX;
			}
		}

		public float UiToLogicalScale => 1.0f;

		// IKezaWrapperView
		public bool IsReady { get; private set; }
		/// <summary>
		/// When true, Init focuses the view, including on repeated calls.
		/// </summary>
		public bool FocusOnInit { get; set; } = false;

		/// <summary>
		/// Consulted only when no spelling correction applies at the clicked position.
		/// </summary>
		public View.ClickHandler ContextMenuOverride { get; set; }
		public bool ShowCursorWhenNotFocussed { get; set; } = false;

		/// <summary>
		/// Sets the element's persistent cursor; enum values not listed leave it unchanged.
		/// </summary>
		public void SetDefaultCursor(CursorType cursorType)
		{
			switch (cursorType)
			{
			case CursorType.Arrow:
				Cursor = Cursors.Arrow;
				break;

			case CursorType.IBeam:
				Cursor = Cursors.IBeam;
				break;

			case CursorType.PointingHand:
				Cursor = Cursors.Hand;
				break;
			}
		}

		/// <summary>
		/// Overrides the mouse cursor immediately instead of changing the element's default cursor.
		/// </summary>
		public void SetCursor(CursorType cursorType)
		{
			switch (cursorType)
			{
			case CursorType.Arrow:
				Mouse.SetCursor(Cursors.Arrow);
				break;

			case CursorType.IBeam:
				Mouse.SetCursor(Cursors.IBeam);
				break;

			case CursorType.PointingHand:
				Mouse.SetCursor(Cursors.Hand);
				break;
			}
		}

		/// <summary>
		/// Handlers are detached so that the scroll viewer, which outlives this view, does not keep
		/// it alive; the organizer likewise detaches its handlers from the typeface storage and the
		/// render loop.
		/// </summary>
		public void Shutdown()
		{
			if (scrollViewer != null)
			{
				scrollViewer.ScrollChanged -= ScrollViewer_ScrollChanged;
				scrollViewer.MouseLeftButtonDown -= ScrollViewer_MouseLeftButtonDown;
			}
			SizeChanged -= KezaWrapperView_SizeChanged;
			(KezaOrganizer as Keza.View.SimpleKezaOrganizer)?.Shutdown();
			// Clearing the event fields drops every external subscriber at once.
			DocumentHeightChanged = null;
			PointerDowned = null;
			KeyPressed = null;
			LinkSelected = null;
			PointerMoved = null;
		}

		/// <summary>
		/// The background brush is set through the dispatcher, so it applies after this call; the
		/// border is restyled synchronously.
		/// </summary>
		public void UpdateColors()
		{
			if (scrollViewer != null)
			{
				if (KezaOrganizer != null)
				{
					KezaBeginInvokeOnMainThread(() =>
					{
						scrollViewer.Background = new SolidColorBrush(Color.FromRgb(
							KezaOrganizer.KezaColors.Desktop.Red,
							KezaOrganizer.KezaColors.Desktop.Green,
							KezaOrganizer.KezaColors.Desktop.Blue));
					});
				}
			}

			UpdateBorder();
		}

		/// <summary>
		/// Shows a spelling menu when the word under the position has a correction, otherwise the
		/// override or a Cut/Copy/Paste menu, positioned relative to this view at (x, y).
		/// </summary>
		public void ShowContextMenu(float x, float y, Keza.Model.TextPosition textPosition)
		{
			string word = KezaOrganizer.Document.GetWordAt(textPosition, out Keza.Model.TextPosition start, out Keza.Model.TextPosition end);

			if (KezaOrganizer.IsSpellcheckCorrectionAvailable(word))
			{
				// Uses the shared checker field directly, so GetSpellChecker must have created it
				// before this menu opens.
				List<string> spellingSuggestions = spellChecker.GetCorrectionSuggestions(word);

				ContextMenu contextMenu = new ContextMenu()
				{
					Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
					PlacementTarget = this,
					HorizontalOffset = x,
					VerticalOffset = y,
				};

				if (spellingSuggestions.Count > 0)
				{
					foreach (string suggestion in spellingSuggestions)
					{
						MenuItem miSuggestion = new MenuItem() { Header = suggestion };
						miSuggestion.Click += (object sender, RoutedEventArgs e) =>
						{
							// Start and end were captured when the menu opened, so the replacement
							// targets that word's original range.
							KezaOrganizer.InsertTextReplacingRange(suggestion, start, end);
						};
						contextMenu.Items.Add(miSuggestion);
					}
				}
				else
				{
					MenuItem miSuggestion = new MenuItem() { Header = Core.Localization.NoSuggestions };
					miSuggestion.IsEnabled = false;
					contextMenu.Items.Add(miSuggestion);
				}

				contextMenu.Items.Add(new Separator());

				MenuItem miIgnoreAll = new MenuItem() { Header = Core.Localization.IgnoreAll };
				miIgnoreAll.Click += (object sender, RoutedEventArgs e) =>
				{
					spellChecker.IgnoreWord(word);
					// Refreshing the line re-runs spell checking so the ignored word loses its
					// marking.
					KezaOrganizer.Document.RefreshLine(textPosition.LogicalLineNumber, Keza.ActionSource.User, KezaOrganizer.CursorState);
				};
				MenuItem miLearnWord = new MenuItem() { Header = Core.Localization.AddToDictionary };
				miLearnWord.Click += (object sender, RoutedEventArgs e) =>
				{
					spellChecker.LearnWord(word);
					KezaOrganizer.Document.RefreshLine(textPosition.LogicalLineNumber, Keza.ActionSource.User, KezaOrganizer.CursorState);
				};
				contextMenu.Items.Add(miIgnoreAll);
				contextMenu.Items.Add(miLearnWord);

				contextMenu.IsOpen = true;
			}
			else
			{
				if (ContextMenuOverride != null)
				{
					ContextMenuOverride(x, y, textPosition);
					return;
				}

				MenuItem miCut = new MenuItem() { Header = Core.Localization.Cut };
				miCut.Click += (object sender, RoutedEventArgs e) => { Cut(); };

				MenuItem miCopy = new MenuItem() { Header = Core.Localization.Copy };
				miCopy.Click += (object sender, RoutedEventArgs e) => { Copy(false); };

				MenuItem miPaste = new MenuItem() { Header = Core.Localization.Paste };
				miPaste.Click += (object sender, RoutedEventArgs e) => { Paste(false); };

				// Cut and Copy are disabled without a selection; Paste is always enabled.
				if (!KezaOrganizer.CursorState.SelectionExists)
				{
					miCut.IsEnabled = false;
					miCopy.IsEnabled = false;
				}

				ContextMenu contextMenu = new ContextMenu()
				{
					Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
					PlacementTarget = this,
					HorizontalOffset = x,
					VerticalOffset = y,
				};

				contextMenu.Items.Add(miCut);
				contextMenu.Items.Add(miCopy);
				contextMenu.Items.Add(miPaste);
				contextMenu.IsOpen = true;
			}
		}

		/// <summary>
		/// Renders the same document with the current line spacing, and the given theme if any, to
		/// a fixed temporary PDF, then hands it to PrintPdf with deletion after printing. Each
		/// print reuses the same file name.
		/// </summary>
		public void Print(View.Theme theme)
		{
			View.OffscreenKezaOrganizer offscreenKezaOrganizer = new View.OffscreenKezaOrganizer(KezaOrganizer.Document);
			offscreenKezaOrganizer.LineSpacing = KezaOrganizer.LineSpacing;
			if (theme != null)
			{
				offscreenKezaOrganizer.SetTheme(theme, true);
			}

			System.IO.Directory.CreateDirectory(KezaPreferences.TempFolderPath);
			string filePath = System.IO.Path.Combine(KezaPreferences.TempFolderPath, "temp-printing.pdf");

			offscreenKezaOrganizer.SaveToPdf(filePath, KezaPreferences.PrintPageWidth, KezaPreferences.PrintPageHeight, (int pages, float progress) =>
				{
					// Progress is a fraction, so 0.5 is logged as 50.0%.
					logger.Info(WelreLio.Sys.Logging.LogMessage.Create($"PDF exported {pages} pages ({(progress * 100).ToString("N1")}%)"));
				},
				() =>
				{
					PrintPdf(Dispatcher, filePath, true);
				});
		}

		/// <summary>
		/// Runs on the dispatcher: shows the print dialog and, only if confirmed, loads the PDF and
		/// copies the chosen printer, page range, copy count and collation into the print settings.
		/// Any exception is logged rather than rethrown.
		/// </summary>
		public static void PrintPdf(System.Windows.Threading.Dispatcher dispatcher, string filePath, bool deleteAfter = false)
		{
			dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					PrintDialog dialog = new PrintDialog();
					dialog.UserPageRangeEnabled = true;
					bool? dialogResult = dialog.ShowDialog();
					if (dialogResult == true)
					{
						Patagames.Pdf.Net.PdfCommon.Initialize();
						string fileName = System.IO.Path.GetFullPath(filePath);
						var doc = Patagames.Pdf.Net.PdfDocument.Load(fileName);
						var printDoc = new Patagames.Pdf.Net.Controls.Wpf.PdfPrintDocument(doc);

						printDoc.PrinterSettings.PrinterName = dialog.PrintQueue.FullName;

						if (dialog.PageRangeSelection == PageRangeSelection.UserPages)
						{
							printDoc.PrinterSettings.PrintRange = System.Drawing.Printing.PrintRange.SomePages;
							printDoc.PrinterSettings.FromPage = dialog.PageRange.PageFrom;
							printDoc.PrinterSettings.ToPage = dialog.PageRange.PageTo;
						}

						if (dialog.PrintTicket.CopyCount != null)
						{
							// CopyCount is a nullable int and is narrowed to short for the printer
							// settings.
							printDoc.PrinterSettings.Copies = (short)dialog.PrintTicket.CopyCount;
						}

						if (dialog.PrintTicket.Collation == System.Printing.Collation.Collated)
						{
							printDoc.PrinterSettings.Collate = true;
						}

						// The document is disposed, and the file deleted when requested, only once
						// printing ends.
						printDoc.EndPrint += (object sender, System.Drawing.Printing.PrintEventArgs e) =>
						{
							doc.Dispose();
							if (deleteAfter)
							{
								System.IO.File.Delete(fileName);
							}
						};

						printDoc.Print();
					}
				}
				catch (Exception ex)
				{
					logger.Error(WelreLio.Sys.Logging.LogMessage.Create($"Exception printing: {ex})"));
				}
			}));
		}

		/// <summary>
		/// CompositionTarget.Rendering fires once per rendered frame, so these handlers drive
		/// per-frame animation.
		/// </summary>
		public void AddAnimationHandler(EventHandler eventHandler)
		{
			CompositionTarget.Rendering += eventHandler;
		}

		public void RemoveAnimationHandler(EventHandler eventHandler)
		{
			CompositionTarget.Rendering -= eventHandler;
		}

		#endregion // Private
	}
}
