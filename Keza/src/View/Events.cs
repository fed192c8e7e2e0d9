/*
 * Event argument types raised by the view: cursor moves, added local images, document size
 * changes, pointer and native key input, link selection, file paths and PDF progress. All but the
 * link, file-path and PDF types hold readonly data; the Handled flags are writable so a handler
 * can report back to the raiser.
 */
using System;
using Keza.Model;

namespace Keza.View
{
	public class CursorStateChangedEventArgs : EventArgs
	{
		public readonly CursorState NewCursorState;
		public readonly CursorState OldCursorState;
		/// <summary>
		/// Tells listeners whether the text itself changed during the cursor move, not only the
		/// cursor position.
		/// </summary>
		public readonly bool WasTextModifiedDuringCursorStateChange;

		public CursorStateChangedEventArgs(CursorState newCursorState, CursorState oldCursorState, bool wasTextModifiedDuringCursorStateChange)
		{
			NewCursorState = newCursorState;
			OldCursorState = oldCursorState;
			WasTextModifiedDuringCursorStateChange = wasTextModifiedDuringCursorStateChange;
		}
	}

	public class AddedLocalImageAssetEventArgs : EventArgs
	{
		public readonly string Path;

		public AddedLocalImageAssetEventArgs(string path)
		{
			Path = path;
		}
	}

	public class DocumentHeightChangedEventArgs : EventArgs
	{
		public readonly float Height;
		public readonly float Width;

		/// <summary>
		/// The constructor takes width before height, the reverse of the field order above, so pass
		/// arguments by position with care.
		/// </summary>
		public DocumentHeightChangedEventArgs(float width, float height)
		{
			Width = width;
			Height = height;
		}
	}

	public class PointerEventArgs : EventArgs
	{
		public readonly float X;
		public readonly float Y;

		/// <summary>
		/// Writable so a handler can claim the pointer event before the view acts on it.
		/// </summary>
		public bool Handled;

		public PointerEventArgs(float x, float y)
		{
			X = x;
			Y = y;
		}
	}

	public class NativeKeyEventArgs : EventArgs
	{
		/// <summary>
		/// Holds the platform's own key event object, untyped, for handlers that know the platform.
		/// </summary>
		public readonly object NativeEvent;

		public bool Handled;

		public NativeKeyEventArgs(object nativeEvent)
		{
			NativeEvent = nativeEvent;
		}
	}


	public class LinkSelectedEventArgs : EventArgs
	{
		public string LinkAddress;

		public bool Handled;

		public LinkSelectedEventArgs(string linkAddress)
		{
			LinkAddress = linkAddress;
		}
	}

	public class StringEventArgs : EventArgs
	{
		public string FilePath;

		public StringEventArgs(string filePath)
		{
			FilePath = filePath;
		}
	}


	public class PdfProgressEventArgs : EventArgs
	{
		/// <summary>
		/// Pages and Progress are plain mutable fields set once here.
		/// </summary>
		public int Pages;
		public float Progress;

		public PdfProgressEventArgs(int pages, float progress)
		{
			Pages = pages;
			Progress = progress;
		}
	}
}
