/*
 * Lays out documents on an off-screen KezaSheet and checks the results: wrapping and hit-testing,
 * heading row height, culture-independent font-size parsing, re-measurement after paused edits,
 * table column widths, emoji-safe line breaks and spelling marks. WithSheet builds the sheet and
 * applies margins, width, zoom and scale while height calculation is paused. It then waits for the
 * background height pass before it hands the sheet to the test. Rows are found through
 * GetPointFromTextPosition, whose last out value is the TextLine holding the position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Keza.Model;
using Keza.View;
using Xunit;

namespace Keza.Tests
{
	/// <summary>
	/// Layout through an off-screen sheet, set up as OffscreenKezaOrganizer sets up its own.
	/// </summary>
	public class LayoutTests
	{
		private const string Body = "The quick brown fox jumps over the lazy dog and keeps running far across the wide green field";

		private static void WithSheet(string markdown, int width, Action<KezaSheet> test, DocumentType type = DocumentType.Markdown)
		{
			var document = new Document(type);
			document.Load(markdown);
			var organizer = new OffscreenKezaOrganizer(document);
			using (var sheet = new KezaSheet(organizer, new OffscreenKezaWrapperView(organizer), document, null, organizer.ViewTypefaceInfo, true))
			{
				// All settings go in under the pause, so heights are worked out once, after the
				// last of them. The wait loop below keeps the test from reading heights that are
				// still being cached.
				sheet.PauseCalculationOfHeightWhileMultipleSettingsAreModified = true;
				sheet.SetMargins(20, 20, sheet.NormalLineSpacing, 0);
				sheet.SetWidth(width);
				sheet.ZoomLevel = organizer.ZoomLevel;
				sheet.Scale = organizer.Scale;
				sheet.HideSystemText = true;
				sheet.PauseCalculationOfHeightWhileMultipleSettingsAreModified = false;
				while (sheet.IsBackgroundHeightCaching)
				{
					Thread.Sleep(10);
				}
				test(sheet);
			}
		}

		/// <summary>
		/// Only the row height and the TextLine are wanted; the point and the other out values are
		/// dropped.
		/// </summary>
		private static TextLine LineAt(KezaSheet sheet, int line, int offset, out float rowHeight)
		{
			sheet.GetPointFromTextPosition(new TextPosition(line, offset), out rowHeight, out _, out _, out _, out TextLine textLine);
			return textLine;
		}

		[Fact]
		public void TextWrapsAtTheAvailableWidthAndPointsHitTestBack()
		{
			WithSheet(Body, 200, sheet =>
			{
				// Every offset from 0 through the end, the end included, maps to a row, and
				// Distinct leaves one entry per row.
				var rows = Enumerable.Range(0, Body.Length + 1).Select(i => LineAt(sheet, 0, i, out _)).Distinct().ToList();
				Assert.True(rows.Count > 2);
				// The rows' text sequences, joined, must rebuild the body, so wrapping neither
				// drops nor repeats a character.
				Assert.Equal(Body, string.Concat(rows.SelectMany(r => r.GetTextSequences()).Select(s => s.Text)));
				for (int i = 0; i <= Body.Length; i++)
				{
					var point = sheet.GetPointFromTextPosition(new TextPosition(0, i), out _, out _, out _, out _, out _);
					Assert.InRange(point.X, sheet.MarginLeft, sheet.MarginLeft + sheet.AvailableWidth);
				}

				// A character inside a word on the second row, hit at half its text height above the baseline.
				var position = TextPosition.FromPosition(rows[1].StartPosition, 2);
				var baseline = sheet.GetPointFromTextPosition(position, out _, out _, out float textHeight, out _, out _);
				Assert.Equal(position, sheet.GetTextPositionFromPoint(baseline.X, baseline.Y - textHeight / 2, false));
			});
		}

		[Fact]
		public void HeadingRowIsTallerThanNormalRowForItsTextSize()
		{
			WithSheet("# Title\nbody", 600, sheet =>
			{
				sheet.GetPointFromTextPosition(new TextPosition(0, 3), out float heading, out _, out float headingSize, out _, out _);
				// Dividing each row height by its text size cancels the heading's larger font. The
				// comparison that follows holds to 2 decimal places.
				sheet.GetPointFromTextPosition(new TextPosition(1, 1), out float normal, out _, out float normalSize, out _, out _);
				// The heading paddings add half a row above and below.
				Assert.Equal(2 * normal / normalSize, heading / headingSize, 2);
			});
		}

		[Theory]
		[InlineData("1.5em", 1.5f)]
		[InlineData("12.5%", 0.125f)]
		public void FractionalFontSizeIsReadTheSameInEveryCulture(string size, float em)
		{
			// de-DE writes a comma as its decimal separator, so reading "1.5em" with the current
			// culture would go wrong. The finally block restores the culture so later tests are
			// unaffected.
			CultureInfo culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				WithSheet("a :{big:(style=\"font-size:" + size + "\"):}: b", 600, sheet =>
				{
					// Offset 5 lies inside "big", in "a :{big". 12.5% is expected to read as 0.125
					// em.
					Assert.Equal(em, sheet.GetTextEmSizeAtPosition(new TextPosition(0, 5)));
				});
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void LinesEditedWhileHeightsArePausedAreMeasuredAfterwards()
		{
			WithSheet("one\ntwo\nthree", 600, sheet =>
			{
				// A document-wide change while paused leaves the heights unmeasured until the pause ends.
				sheet.PauseCalculationOfHeightWhileMultipleSettingsAreModified = true;
				sheet.UpdateForDocumentWideChange();
				// Inserting "\nmore" after "one" gives four lines: one, more, two, three. The
				// deletion from (2,3) to (3,0) then joins "two" and "three".
				sheet.Document.InsertText(new TextPosition(0, 3), "\nmore", sheet.CursorState);
				sheet.Document.DeleteText(new TextPosition(2, 3), new TextPosition(3, 0), sheet.CursorState);
				sheet.PauseCalculationOfHeightWhileMultipleSettingsAreModified = false;
				while (sheet.IsBackgroundHeightCaching)
				{
					Thread.Sleep(10);
				}
				Assert.Equal("one\nmore\ntwothree", sheet.Document.GetText());
				float[] ys = Enumerable.Range(0, 3).Select(i => sheet.GetPointFromTextPosition(new TextPosition(i, 1), out _, out _, out _, out _, out _).Y).ToArray();
				// Offset 1 on each line lies strictly lower than on the line before, which shows
				// every line got a measured height once the pause ended. The joined values become
				// the failure message.
				Assert.True(ys[0] < ys[1] && ys[1] < ys[2], string.Join(",", ys));
			});
		}

		[Fact]
		public void TableColumnsTakeTheWidthOfTheirWidestCell()
		{
			WithSheet("|a|a much wider cell than the others|\n|bb|c|", 600, sheet =>
			{
				TableInfo table = sheet.ViewInfoCache.GetTableInfo(1);
				// "|a|...|" has two cells plus the two outer label columns, hence 4.
				Assert.Equal(4, table.Columns);
				// Inner columns are at least the minimum width; the outer label columns may shrink to their padding.
				float minimum = sheet.Scale * KezaViewConstants.MinTableCellWidth + 2 * sheet.TableCellPadding;
				Assert.Equal(minimum, table.GetColumnWidth(1), 0);
				Assert.True(table.GetColumnWidth(2) > 2 * minimum);
				Assert.True(table.GetColumnWidth(0) < minimum && table.GetColumnWidth(3) < minimum);
			});
		}

		[Fact]
		public void LineBreakingKeepsAnEmojiWhole()
		{
			// Four people joined by three zero-width joiners, 11 UTF-16 units in all, so each "ab"
			// plus family run is 13 units. A row start mod 13 of 0, 1 or 2 falls on "a", on "b" or
			// on the emoji's first unit.
			const string family = "\U0001F468\u200D\U0001F469\u200D\U0001F467\u200D\U0001F466";
			string text = string.Concat(Enumerable.Repeat("ab" + family, 20));
			WithSheet(text, 100, sheet =>
			{
				var rows = Enumerable.Range(0, text.Length + 1).Select(i => LineAt(sheet, 0, i, out _)).Distinct().ToList();
				Assert.True(rows.Count > 1);
				// No row starts inside an emoji, which follows "ab" in each run of family.Length + 2.
				Assert.All(rows, row => Assert.InRange(row.StartPosition.Offset % (family.Length + 2), 0, 2));
			}, DocumentType.Text);
		}

		/// <summary>
		/// Every word except "wrold" and "teh" counts as spelled correctly. The other members do
		/// nothing.
		/// </summary>
		private class WordListChecker : SpellChecker
		{
			public override bool IsSpelledCorrectly(string word) => word != "wrold" && word != "teh";
			public override void Init(string languageString, string appBaseDir, string installDir) { }
			public override void Dispose() { }
			public override List<string> GetCorrectionSuggestions(string word) => new List<string>();
			public override void LearnWord(string word) { }
			public override void IgnoreWord(string word) { }
		}

		[Theory]
		[InlineData(1, 0, true, "6,11|16,19")]   // cursor on another line: both words marked
		[InlineData(0, 11, false, "16,19")]      // cursor at the end of "wrold": that word is left for later
		public void MisspelledWordsAreMarkedOnTheirTextLine(int cursorLine, int cursorOffset, bool settled, string expected)
		{
			WithSheet("hello wrold and teh end", 600, sheet =>
			{
				var textLine = LineAt(sheet, 0, 0, out _);
				// Only Left is set on the cursor, and its line number decides whether it sits on
				// the checked line.
				var cursor = new CursorInfo { Left = new TextPosition(cursorLine, cursorOffset) };
				// The first pass reports marks. Whether the line counts as settled depends on the
				// cursor resting at the end of a misspelled word.
				Assert.True(textLine.Spellcheck(new WordListChecker(), cursor));
				Assert.Equal(settled, textLine.IsSpellchecked);
				// MisspellingToggleOffsets are relative to their sequence, so the sequence's own
				// offset is added. Consecutive pairs are a mark's start and end: 6,11 for "wrold"
				// and 16,19 for "teh".
				var marks = textLine.GetTextSequences().Where(s => s.MisspellingToggleOffsets != null)
					.SelectMany(s => s.MisspellingToggleOffsets.Select(o => o + s.Position.Offset)).ToList();
				Assert.Equal(expected, string.Join("|", Enumerable.Range(0, marks.Count / 2).Select(i => marks[2 * i] + "," + marks[2 * i + 1])));
				// A second pass with the same cursor finds nothing new and returns false.
				Assert.False(textLine.Spellcheck(new WordListChecker(), cursor));
			});
		}
	}
}
