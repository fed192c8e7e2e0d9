/*
 * Drives whole organizers through HostView. Start writes the markdown to a temporary file, creates
 * and initialises a host for the organizer type, loads the file and lets frames run. Each fact
 * then works the public IKezaOrganizer surface as input would: typing, cursor and pointer
 * selection, formatting, undo, search, links, pasting, column hit-testing, theme fonts, shutdown
 * and drawing. It checks the text, cursor, selection or canvas pixels that result. Settle must
 * follow any change whose effect only shows over frames.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Keza.Host;
using Keza.Model;
using Keza.Type;
using Keza.View;
using SkiaSharp;
using Xunit;

namespace Keza.Tests
{
	/// <summary>
	/// The organizers' editing jobs, each through an organizer created and started as KezaWrapperView
	/// does, in the host stand-in, with its document loaded through LoadFile.
	/// </summary>
	public class OrganizerJobTests
	{
		private static HostView Start(string markdown, KezaOrganizerType type = KezaOrganizerType.Simple, int height = 600, int width = 800)
		{
			// Each document gets its own temporary folder, so the images saved by Pasting land in
			// a folder of their own.
			string path = Path.Combine(Directory.CreateTempSubdirectory("keza").FullName, "doc.md");
			File.WriteAllText(path, markdown);
			HostView host = new HostView(type, width, height);
			host.Init();
			Assert.True(host.KezaOrganizer.LoadFile(path));
			Settle(host, 100);
			return host;
		}

		/// <summary>
		/// Advances frames for a while, so timers, fades and the background height pass can run.
		/// </summary>
		private static void Settle(HostView host, int milliseconds)
		{
			// At least one frame always runs, then more follow every 10 ms until the time is up.
			Stopwatch stopwatch = Stopwatch.StartNew();
			do
			{
				host.AdvanceFrame();
				System.Threading.Thread.Sleep(10);
			}
			while (stopwatch.ElapsedMilliseconds < milliseconds);
		}

		private static TextPosition P(int line, int offset) => new TextPosition(line, offset);

		private static string Line(IKezaOrganizer o, int line) => o.Document.GetLogicalLine(line, false);

		private static string Selected(IKezaOrganizer o) => o.Document.GetTextRange(o.CursorState.SelectionStart, o.CursorState.SelectionEnd);

		private static void Click(IKezaOrganizer o, TextPosition position, int clickCount)
		{
			// The click goes to the centre of the character's rect. The unnamed flags are false
			// everywhere in these tests.
			SKRect rect = o.GetCharacterRect(position);
			o.OnPointerDown(rect.MidX, rect.MidY, clickCount, 0, false, false, false, false, false, out _);
			o.OnPointerUp(rect.MidX, rect.MidY);
		}

		[Fact]
		public void TypingAndDeleting()
		{
			IKezaOrganizer o = Start("* one\nalpha beta gamma").KezaOrganizer;

			// Offset 16 is the end of "alpha beta gamma".
			o.MoveCursor(P(1, 16), false, false);
			o.InsertTextReplacingSelection(" delta");
			Assert.Equal("alpha beta gamma delta", Line(o, 1));
			// A true first argument deletes backward and a true second one widens the deletion to
			// a word. So this removes "a", the next call removes "delt", and at offset 0 the
			// forward calls remove "a" and then "lpha ".
			o.DeleteNextToCursor(true, false);
			Assert.Equal("alpha beta gamma delt", Line(o, 1));
			o.DeleteNextToCursor(true, true);
			Assert.Equal("alpha beta gamma ", Line(o, 1));
			o.MoveCursor(P(1, 0), false, false);
			o.DeleteNextToCursor(false, false);
			Assert.Equal("lpha beta gamma ", Line(o, 1));
			o.DeleteNextToCursor(false, true);
			Assert.Equal("beta gamma ", Line(o, 1));

			// The cursor is at (1,0), so the tab goes in at line start, and shift-tab takes it
			// back out.
			o.TabKeyPressed(false);
			Assert.Equal("\tbeta gamma ", Line(o, 1));
			o.TabKeyPressed(true);
			Assert.Equal("beta gamma ", Line(o, 1));

			o.MoveCursor(P(0, 5), false, false);
			// A new line after "* one" continues the bullet, so typing "two" gives "* two".
			o.InsertTextReplacingSelection("\n");
			o.InsertTextReplacingSelection("two");
			Assert.Equal("* one\n* two\nbeta gamma ", o.Document.GetText());

			// Shift-tab on a line that holds only its quote mark leaves it.
			o.MoveCursor(MoveCursorCommand.EndOfDocument, false, false);
			o.InsertTextReplacingSelection("\n> ");
			o.TabKeyPressed(true);
			Assert.Equal("> ", Line(o, 3));

			// A deletion across lines ending before the cursor keeps the cursor on its character.
			o.MoveCursor(P(2, 7), false, false);
			o.Document.DeleteText(P(1, 3), P(2, 2), o.CursorState);
			Assert.Equal("* tta gamma ", Line(o, 1));
			Assert.Equal(P(1, 8), o.CursorState.Left);
		}

		[Fact]
		public void MovingTheCursorAndSelecting()
		{
			// Forty lines in a 200-pixel-high view, so a page moves the cursor only a few lines.
			HostView host = Start(string.Join("\n", Enumerable.Range(0, 40).Select(i => $"line {i} alpha beta")), height: 200);
			IKezaOrganizer o = host.KezaOrganizer;

			void Move(MoveCursorCommand command, int line, int offset)
			{
				host.AdvanceFrame();
				o.MoveCursor(command, false, true);
				Assert.Equal(P(line, offset), o.CursorState.Left);
			}
			Move(MoveCursorCommand.RightCharacter, 0, 1);
			Move(MoveCursorCommand.RightWord, 0, 5);
			Move(MoveCursorCommand.RightWord, 0, 7);
			Move(MoveCursorCommand.LeftWord, 0, 5);
			Move(MoveCursorCommand.LeftCharacter, 0, 4);
			Move(MoveCursorCommand.DownLine, 1, 4);
			Move(MoveCursorCommand.UpLine, 0, 4);
			Move(MoveCursorCommand.EndOfLine, 0, 17);
			Move(MoveCursorCommand.StartOfLine, 0, 0);
			o.MoveCursor(MoveCursorCommand.DownPage, false, true);
			int pageLine = o.CursorState.Left.LogicalLineNumber;
			// The page height depends on row height, so only a range of lines is checked.
			Assert.InRange(pageLine, 3, 20);
			o.MoveCursor(MoveCursorCommand.UpPage, false, true);
			Assert.True(o.CursorState.Left.LogicalLineNumber < pageLine);
			Move(MoveCursorCommand.EndOfDocument, 39, 18);
			Move(MoveCursorCommand.StartOfDocument, 0, 0);

			// Select all, as KezaWrapperView's command does.
			o.MoveCursor(MoveCursorCommand.StartOfDocument, false, false);
			o.MoveCursor(MoveCursorCommand.EndOfDocument, true, false);
			Assert.Equal(o.Document.GetText(), Selected(o));

			// Pointer down, drag and up at points of the drawn text.
			SKRect a = o.GetCharacterRect(P(2, 7));
			SKRect b = o.GetCharacterRect(P(3, 13));
			o.OnPointerDown(a.Left + 1, a.MidY, 1, 0, false, false, false, false, false, out _);
			Assert.Equal(P(2, 7), o.CursorState.Left);
			o.OnPointerMoved(b.Left + 1, b.MidY, false, false, false, false, false);
			o.OnPointerUp(b.Left + 1, b.MidY);
			Assert.Equal("alpha beta\nline 3 alpha ", Selected(o));
			o.OnPointerDrag(a.Left + 1, a.MidY);
			Assert.Equal(P(2, 7), o.CursorState.Left);
			Assert.False(o.CursorState.SelectionExists);

			// A double click selects the word.
			Click(o, P(4, 15), 2);
			Assert.Equal("beta", Selected(o));
		}

		[Fact]
		public void Formatting()
		{
			IKezaOrganizer o = Start("alpha beta gamma\nsecond line").KezaOrganizer;

			o.SetSelection(P(0, 6), P(0, 10), false);
			o.ApplyFormattingToSelection(ToggleFormatFlagType.Bold);
			Assert.Equal("alpha **beta** gamma", Line(o, 0));
			// The selection still covers the bold word, so applying bold again removes it.
			o.ApplyFormattingToSelection(ToggleFormatFlagType.Bold);
			Assert.Equal("alpha beta gamma", Line(o, 0));

			// Each change is made on the word selected anew, as a person would.
			void OnBeta(Action change)
			{
				// Style markup inserted before the word moves it along, so its offset is looked up
				// again before each change.
				int start = Line(o, 0).IndexOf("beta");
				o.SetSelection(P(0, start), P(0, start + 4), false);
				change();
			}
			OnBeta(() => o.ApplyColorToSelection(SKColors.Red));
			OnBeta(() => o.ApplyBackgroundColorToSelection(SKColors.Yellow));
			OnBeta(() => o.ApplyFontFamilyToSelection("Roboto Mono"));
			OnBeta(() => o.ApplyFontSizeToSelection("2em"));
			TextPosition inBeta = P(0, Line(o, 0).IndexOf("beta") + 1);
			Assert.Equal(SKColors.Red, o.GetColorAtPosition(inBeta));
			Assert.Equal(SKColors.Yellow, o.GetBackgroundColorAtPosition(inBeta));
			Assert.Equal("Roboto Mono", o.GetFontFamilyAtPosition(inBeta));
			Assert.Equal(2f, o.GetTextEmSizeAtPosition(inBeta));
			// Offset 1 lies in "alpha", which got none of the styles.
			Assert.NotEqual(SKColors.Red, o.GetColorAtPosition(P(0, 1)));

			OnBeta(o.RemoveColorFromSelection);
			OnBeta(o.RemoveBackgroundColorFromSelection);
			OnBeta(o.RemoveFontFamilyFromSelection);
			OnBeta(o.RemoveFontSizeFromSelection);
			// Once every style is removed, no style attribute is left in the line.
			Assert.DoesNotContain("style", Line(o, 0));
			Assert.NotEqual(SKColors.Red, o.GetColorAtPosition(inBeta));

			o.MoveCursor(P(1, 3), false, false);
			// The style applies to the cursor's paragraph and adds "## " in front of it.
			o.SetTopLevelStyle(ParagraphType.Heading2);
			Assert.Equal("## second line", Line(o, 1));
			float left = o.GetCursorRectFromTextPosition(P(1, 3)).Left;
			o.SetSelectionJustification(Justification.Center);
			// Centering must move the start of "second" more than 100 pixels right of where offset
			// 3 was. Its index is looked up again because justification markup may now precede it.
			Assert.True(o.GetCursorRectFromTextPosition(P(1, Line(o, 1).IndexOf("second"))).Left > left + 100);
			o.SetSelectionJustification(Justification.Left);
			Assert.Equal("## second line", Line(o, 1));
			// On a heading, indenting adds a blockquote level "> " rather than a tab.
			o.ChangeIndent(1);
			Assert.Equal("> ## second line", Line(o, 1));
			o.ChangeIndent(-1);
			Assert.Equal("## second line", Line(o, 1));

			// Where the first line's theme already centres it, the lines after are still centred.
			Theme theme = new Theme();
			theme.SetJustification(ParagraphType.Normal, Justification.Center);
			o.SetTheme(theme, false);
			o.SetSelection(P(0, 0), P(1, 3), false);
			o.SetSelectionJustification(Justification.Center);
			Assert.StartsWith("alpha", Line(o, 0));
			Assert.Equal("<->## second line", Line(o, 1));
		}

		[Fact]
		public void UndoAndRedo()
		{
			IKezaOrganizer o = Start("alpha beta\nsecond").KezaOrganizer;
			// Each slot holds the text after one group of edits, and five distinct values prove
			// that every group changed the text.
			string[] states = { o.Document.GetText(), null, null, null, null };

			o.MoveCursor(P(0, 10), false, false);
			o.InsertTextReplacingSelection(" gamma");
			states[1] = o.Document.GetText();
			o.SetSelection(P(0, 0), P(0, 5), false);
			o.ApplyFormattingToSelection(ToggleFormatFlagType.Italic);
			o.ApplyColorToSelection(SKColors.Blue);
			states[2] = o.Document.GetText();
			o.MoveCursor(P(1, 0), false, false);
			o.SetTopLevelStyle(ParagraphType.Heading1);
			o.ChangeIndent(1);
			states[3] = o.Document.GetText();
			o.MoveCursor(MoveCursorCommand.EndOfDocument, false, false);
			o.DeleteNextToCursor(true, true);
			states[4] = o.Document.GetText();
			Assert.Equal(5, states.Distinct().Count());

			void Check(int state, Action action)
			{
				action();
				Assert.Equal(states[state], o.Document.GetText());
			}
			// The undo counts show how the steps group. Heading and indent undo separately (two
			// steps), as do the colour, the italic and the typed " gamma" (three steps). Redoing
			// from state 1 to state 3 takes four steps.
			Check(3, o.PerformUndo);
			Check(2, () => { o.PerformUndo(); o.PerformUndo(); });
			Check(0, () => { o.PerformUndo(); o.PerformUndo(); o.PerformUndo(); });
			Check(1, o.PerformRedo);
			Check(3, () => { o.PerformRedo(); o.PerformRedo(); o.PerformRedo(); o.PerformRedo(); });
			Check(4, o.PerformRedo);
		}

		[Fact]
		public void SearchAndReplace()
		{
			HostView host = Start("Cat cat concat\nthe cat. CAT");
			IKezaOrganizer o = host.KezaOrganizer;

			// A hit on the last line is highlighted.
			o.Search("CAT", false, true, false);
			Settle(host, 100);
			// The highlight must show as at least one pixel on some canvas that is high in red and
			// green and low in blue.
			Assert.Contains(host.Canvases.Where(c => c.Bitmap != null).SelectMany(c => c.Bitmap.Pixels), p => p.Red > 200 && p.Green > 200 && p.Blue < 200);
			o.Search("cat", false, false, false);
			// The third argument makes the search case-sensitive and the fourth limits it to whole
			// words. Without either, all five hits count, "concat" included. Case-sensitive search
			// finds 3, and whole-word search without case finds Cat, cat, cat and CAT. The empty
			// matches of "a*" are not counted; only the 4 lowercase a's are.
			Assert.Equal(5, o.SearchResultCount);
			o.Search("cat", false, true, false);
			Assert.Equal(3, o.SearchResultCount);
			o.SearchWithRegEx("c[a-z]+t", false, true);
			Assert.Equal(3, o.SearchResultCount);
			o.SearchWithRegEx("a*", false, true);
			Assert.Equal(4, o.SearchResultCount);
			o.Search("cat", false, false, true);
			Assert.Equal(4, o.SearchResultCount);

			o.MoveCursor(MoveCursorCommand.StartOfDocument, false, false);
			// Next from the start selects "Cat" at 0 to 3. Previous then wraps round to "CAT" at
			// (1,9).
			o.SelectSearch(SearchDirection.Next);
			Assert.Equal((P(0, 0), P(0, 3)), (o.CursorState.SelectionStart, o.CursorState.SelectionEnd));
			o.SelectSearch(SearchDirection.Previous);
			Assert.Equal((P(1, 9), P(1, 12)), (o.CursorState.SelectionStart, o.CursorState.SelectionEnd));
			Assert.True(o.IsSearchResultSelected);
			o.ReplaceSelectedSearchResult("dog");
			Assert.Equal("the cat. dog", Line(o, 1));
			Assert.Equal(3, o.SearchResultCount);
			// Only the whole-word hits are replaced, so "concat" stays as it is, and the
			// capitalised "Cat" also becomes "cow".
			o.ReplaceAllSearchResults("cow");
			Assert.Equal("cow cow concat\nthe cow. dog", o.Document.GetText());

			o.ClearSearch();
			Assert.False(o.IsSearchActive);
			Assert.Equal(0, o.SearchResultCount);
		}

		[Fact]
		public void Links()
		{
			HostView host = Start("see the site now");
			IKezaOrganizer o = host.KezaOrganizer;

			// Plain text at 8 to 12 ("site") may become a link. Afterwards, an empty range inside
			// the link and a range starting before it are both refused.
			Assert.True(o.CanInsertLinkAt(P(0, 8), P(0, 12)));
			o.InsertLinkAt(P(0, 8), P(0, 12), "site", "https://example.com/a");
			Assert.Equal("see the [site](https://example.com/a) now", Line(o, 0));
			Assert.False(o.CanInsertLinkAt(P(0, 10), P(0, 10)));
			Assert.False(o.CanInsertLinkAt(P(0, 4), P(0, 12)));

			o.GetLinkAt(P(0, 10), out string name, out string address);
			Assert.Equal(("site", "https://example.com/a"), (name, address));
			o.ReplaceLinkAt(P(0, 10), "page", "https://example.com/b");
			Assert.Equal("see the [page](https://example.com/b) now", Line(o, 0));

			// A single click on the link opens its current address through the host, which records
			// it in LastLinkOpened.
			Click(o, P(0, 14), 1);
			Assert.Equal("https://example.com/b", host.LastLinkOpened);
		}

		[Fact]
		public void Pasting()
		{
			HostView host = Start("start");
			IKezaOrganizer o = host.KezaOrganizer;

			o.MoveCursor(MoveCursorCommand.EndOfDocument, false, false);
			// The newline in the pasted text splits the line in two.
			o.Paste(" more\ntext", false);
			Assert.Equal("start more\ntext", o.Document.GetText());
			// The converted HTML goes in at the cursor without a paragraph break, so it joins
			// "text" directly.
			o.PasteHtml("<p>and <b>bold</b> words</p>");
			Assert.Equal("textand **bold** words", Line(o, 1));

			// A pasted bitmap is saved as a file in this folder next to the document, and a
			// reference to it with the relative path is inserted.
			o.SavePastedImagesTo = "pics";
			using (SKBitmap bitmap = new SKBitmap(4, 4))
			{
				bitmap.Erase(SKColors.Green);
				o.Paste(bitmap);
			}
			string image = Directory.GetFiles(Path.Combine(o.Document.PathToParentFolder, "pics")).Single();
			Assert.EndsWith($"![](pics/{Path.GetFileName(image)})", Line(o, 1));

			// An embedded image is saved under its own type, in a folder made for it.
			o.SavePastedImagesTo = "embedded";
			// The uppercase "DATA:" scheme is still recognised. The file gets a 36-character
			// hex-and-hyphen name with .png, taken from the MIME type. The reference holds the
			// path as Directory.GetFiles returns it, not a relative one.
			o.Paste("DATA:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(image)), false);
			string embedded = Directory.GetFiles(Path.Combine(o.Document.PathToParentFolder, "embedded")).Single();
			Assert.Matches(@"^[0-9a-f-]{36}\.png$", Path.GetFileName(embedded));
			Assert.EndsWith($"![]({embedded})", Line(o, 1));
		}

		[Fact]
		public void TextPositionAtPointInEachColumn()
		{
			// Sixty lines in a view 1400 wide and 200 high produce two live columns.
			HostView host = Start(string.Join("\n", Enumerable.Range(0, 60).Select(i => $"line {i} alpha beta")), KezaOrganizerType.MultiColumn, 200, 1400);
			IKezaOrganizer o = host.KezaOrganizer;
			Assert.Equal(2, ((MultiColumnKezaOrganizer)o).numLiveColumns);

			// The position at a window point is where a click there puts the cursor, in either column.
			foreach (SKPoint point in new[] { new SKPoint(200, 50), new SKPoint(800, 50) })
			{
				o.OnPointerDown(point.X, point.Y, 1, 0, false, false, false, false, false, out _);
				o.OnPointerUp(point.X, point.Y);
				Assert.Equal(o.CursorState.Left, o.GetTextPositionAtPoint(point));
			}
		}

		[Fact]
		public void SingleLineKeepsALongLineOnOneRow()
		{
			// Three hundred four-letter words with 299 spaces between them make 1499 characters,
			// so offset 1499 is the line end. An equal MidY means the line never wrapped.
			IKezaOrganizer o = Start(string.Join(" ", Enumerable.Repeat("word", 300)), KezaOrganizerType.SingleLine).KezaOrganizer;
			Assert.Equal(o.GetCursorRectFromTextPosition(P(0, 0)).MidY, o.GetCursorRectFromTextPosition(P(0, 1499)).MidY);
		}

		[Fact]
		public void ThemeFontWeightIsKeptWhenTheDefaultFontFamilyIsSet()
		{
			IKezaOrganizer o = Start("alpha beta gamma").KezaOrganizer;
			// Offset 16 is the line end, and its x changes once the theme sets weight 700.
			float normalEnd = o.GetCursorRectFromTextPosition(P(0, 16)).Left;
			Theme theme = new Theme();
			theme.SetFontWeight(ParagraphType.Normal, 700);
			o.SetTheme(theme, false);
			float boldEnd = o.GetCursorRectFromTextPosition(P(0, 16)).Left;
			Assert.NotEqual(normalEnd, boldEnd);

			// Setting the default family must keep the theme weight, so the line end stays where
			// bold put it.
			o.DefaultFontFamily = "Roboto";
			Assert.Equal(boldEnd, o.GetCursorRectFromTextPosition(P(0, 16)).Left);
		}

		[Fact]
		public void TypefaceLoadedBeforeTheFirstResizeIsTakenUpOnceShown()
		{
			HostView host = new HostView(KezaOrganizerType.Simple, 800, 600);
			// Both font-loaded events arrive before Init, ahead of the first resize, and the
			// organizer must still end up with a row height.
			TypefaceStorage.Instance.NewTypefaceLoaded(TypefaceStorage.Instance, new TypefaceLoadedEventArgs(true));
			TypefaceStorage.Instance.NewTypefaceLoaded(TypefaceStorage.Instance, new TypefaceLoadedEventArgs(false));
			host.Init();
			Assert.True(host.KezaOrganizer.NormalRowHeight > 0);
		}

		/// <summary>
		/// NoInlining keeps the organizer reference inside this frame, so the test method holds
		/// nothing to it when the GC runs.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static WeakReference ShutDownOrganizer()
		{
			SimpleKezaOrganizer organizer = (SimpleKezaOrganizer)new HostView(KezaOrganizerType.Simple, 800, 600).KezaOrganizer;
			organizer.Shutdown();
			return new WeakReference(organizer);
		}

		[Fact]
		public void ShutDownOrganizerIsReleased()
		{
			WeakReference organizer = ShutDownOrganizer();
			// Collecting, waiting for finalizers and collecting again also frees objects that
			// finalizable ones were holding.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			Assert.False(organizer.IsAlive);
		}

		[Theory]
		[InlineData(KezaOrganizerType.Simple, 40)]
		[InlineData(KezaOrganizerType.Borderless, 5)]
		[InlineData(KezaOrganizerType.AutoScaling, 40)]
		[InlineData(KezaOrganizerType.MultiColumn, 40)]
		[InlineData(KezaOrganizerType.SingleLine, 5)]
		public void LayingOutAndDrawing(KezaOrganizerType type, float marginLeft)
		{
			// marginLeft is the expected x of the cursor at offset 0: 40 for padded organizers, 5
			// for Borderless and SingleLine.
			string text = "Some **bold** text and a [link](https://example.com).\n# Title\n\n* one\n* two\n"
				+ string.Join("\n", Enumerable.Range(0, 30).Select(i => $"Paragraph {i} with some words."));
			HostView host = Start(text, type);
			IKezaOrganizer o = host.KezaOrganizer;
			bool singleLine = type == KezaOrganizerType.SingleLine;

			// Columns fade in after a delay, so frames go on until the canvases show ink or 5 s pass.
			void AssertDrawn()
			{
				int inked = 0;
				// A pixel counts as ink when its channels sum to under 300, and more than 50 such
				// pixels count as drawn.
				for (Stopwatch stopwatch = Stopwatch.StartNew(); inked <= 50 && stopwatch.ElapsedMilliseconds < 5000;)
				{
					Settle(host, 100);
					inked = host.Canvases.Where(c => c.Bitmap != null).Sum(c => c.Bitmap.Pixels.Count(p => p.Red + p.Green + p.Blue < 300));
				}
				Assert.True(inked > 50, $"{inked} inked pixels");
			}

			AssertDrawn();
			Assert.Equal(marginLeft, o.GetCursorRectFromTextPosition(P(0, 0)).MidX);
			o.MaybeScrollBasedOnCursorLocation();
			float height = host.DocumentHeight;
			Assert.True(height > 0);
			// A zoom of 150, double line spacing and a fixed-width font are expected to grow the
			// document height by more than half.
			o.ZoomLevel = 150;
			o.LineSpacing = 2f;
			o.UseFixedWidthFont = true;
			AssertDrawn();
			Settle(host, 300);
			if (singleLine)
			{
				// Inserting text that holds a newline leaves the single-line organizer's document
				// at one line.
				o.InsertTextReplacingSelection("x\ny");
				Assert.Equal(1, o.Document.LineCount);
			}
			else
			{
				Assert.True(host.DocumentHeight > height * 1.5f, $"{height} -> {host.DocumentHeight}");
			}
		}
	}
}
