/*
 * Tests Document's load, save, edit, undo and export jobs, plus theme CSS, markdown-to-text
 * conversion, text operations and PNG writing. Each test builds its own document, so only the
 * shared cursor state crosses tests in the first class. JoinedLinesTests flips a static
 * preference, so its collection disables parallel runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Keza.Core;
using Keza.Model;
using Keza.View;
using SkiaSharp;
using Xunit;

namespace Keza.Tests
{
	/// <summary>
	/// The document jobs the organizers run, called on Document as KezaSheet calls them.
	/// </summary>
	public class DocumentTests
	{
		/// <summary>
		/// One cursor state is passed to most edits; no test reads it back, only the text and the
		/// positions the edits return.
		/// </summary>
		private static readonly CursorState Cursor = new CursorState(new CursorInfo());

		private static Document Load(string markdown)
		{
			var document = new Document(DocumentType.Markdown);
			document.Load(markdown);
			return document;
		}

		private static TextPosition P(int line, int offset) => new TextPosition(line, offset);

		/// <summary>
		/// Grouping makes each style change a single undo step; the undo test relies on three undos
		/// reverting exactly three of the four changes.
		/// </summary>
		private static void SetTopLevelStyle(Document document, ParagraphType type, int line, CursorState cursorState)
		{
			document.StartGroupingActions(cursorState);
			document.SetTopLevelStyle(type, line, cursorState);
			document.StopGroupingActions(cursorState);
		}

		[Fact]
		public void LoadFileAndSaveFile()
		{
			string path = Path.Combine(Directory.CreateTempSubdirectory("keza").FullName, "doc.md");
			// The file mixes CRLF and LF. The load turns both into LF (see the expected text), and
			// the save writes CRLF after every line.
			File.WriteAllText(path, "# Title\r\n* one\ntwo");
			var document = new Document(DocumentType.Markdown);

			Assert.True(document.LoadFile(path));
			Assert.Equal("# Title\n* one\ntwo", document.GetText());
			Assert.False(document.IsDirty);
			document.InsertText(P(2, 3), "!", Cursor);
			Assert.True(document.IsDirty);
			Assert.True(document.SaveFile(path));
			Assert.False(document.IsDirty);
			Assert.Equal("# Title\r\n* one\r\ntwo!", File.ReadAllText(path));
		}

		/// <summary>
		/// Each row gives a line, the text after Enter at its end, and the text after a second
		/// Enter at the new end. An empty list item loses its prefix, while the "&lt;-&gt;" and
		/// table prefixes keep repeating. "+" continues as "-", and "1." continues as "2.".
		/// </summary>
		[Theory]
		[InlineData("* a", "* a\n* ", "* a\n")]
		[InlineData("> \t- a", "> \t- a\n> \t- ", "> \t- a\n")]
		[InlineData("+ a", "+ a\n- ", "+ a\n")]
		[InlineData("1. a", "1. a\n2. ", "1. a\n")]
		[InlineData("<->a", "<->a\n<->", "<->a\n<->\n<->")]
		[InlineData("|a|b|", "|a|b|\n|", "|a|b|\n||\n|")]
		public void EnterRepeatsTheLinePrefix(string line, string afterEnter, string afterSecondEnter)
		{
			Document document = Load(line);

			TextPosition end = document.InsertText(P(0, line.Length), "\n", Cursor);
			Assert.Equal(afterEnter, document.GetText());
			document.InsertText(document.EndOfDocumentPosition, "\n", Cursor);
			Assert.Equal(afterSecondEnter, document.GetText());
			// The returned position sits just after the new prefix. For "1. a", the text "1. a\n2.
			// " is 8 long, and 8 - 4 - 1 gives P(1, 3).
			Assert.Equal(P(1, afterEnter.Length - line.Length - 1), end);
		}

		[Fact]
		public void InsertingAndDeletingRenumbersAnOrderedList()
		{
			// Worked case: the new item becomes "2." and b and d move up to 3 and 4. The
			// tab-indented "1. c" keeps its own count. The delete from the end of "1. a" to after
			// "3. " joins a with b, and d drops back to 2.
			Document document = Load("1. a\n2. b\n\t1. c\n3. d");

			document.InsertText(P(0, 4), "\n", Cursor);
			document.InsertText(P(1, 3), "x", Cursor);
			Assert.Equal("1. a\n2. x\n3. b\n\t1. c\n4. d", document.GetText());
			document.DeleteText(P(0, 4), P(2, 3), Cursor);
			Assert.Equal("1. ab\n\t1. c\n2. d", document.GetText());
		}

		[Fact]
		public void SetTopLevelStyleWithUndoAndRedo()
		{
			Document document = Load("plain\n> \t## quoted\n|a|b|");

			SetTopLevelStyle(document, ParagraphType.Heading2, 0, Cursor);
			Assert.Equal("## plain", document.GetLogicalLine(0));
			SetTopLevelStyle(document, ParagraphType.BulletUnordered, 0, Cursor);
			Assert.Equal("* plain", document.GetLogicalLine(0));
			// The quote prefix "> \t" is kept and only the heading marker is swapped for "- ".
			SetTopLevelStyle(document, ParagraphType.BulletTodo, 1, Cursor);
			Assert.Equal("> \t- quoted", document.GetLogicalLine(1));
			// The selection covers offsets 3 to 4, which is the "b" cell, so the heading is
			// applied inside that cell alone.
			var cell = new CursorInfo { Left = P(2, 3), Right = P(2, 3), Select = P(2, 4) };
			SetTopLevelStyle(document, ParagraphType.Heading1, 2, new CursorState(cell));
			Assert.Equal("|a|# b|", document.GetLogicalLine(2));

			document.PerformUndo(Cursor, _ => { });
			document.PerformUndo(Cursor, _ => { });
			document.PerformUndo(Cursor, _ => { });
			Assert.Equal("## plain\n> \t## quoted\n|a|b|", document.GetText());
			document.PerformRedo(Cursor, _ => { });
			Assert.Equal("* plain", document.GetLogicalLine(0));
			Assert.True(document.CanRedo);
		}

		[Fact]
		public void ExportsAsCommonMarkAndHtml()
		{
			Document document = Load("# Title\n* one\n\t- todo\n|A|B|\n|1|2|\nSee [link](http://x.example/) ![pic](p.png)");

			string commonMark = document.GetAsCommonMark(0, document.LineCount - 1);
			string html = document.GetAsHtml(0, document.LineCount - 1);

			Assert.Contains("\t- [ ] todo", commonMark);
			Assert.Contains("|A|B|\r\n|---|", commonMark);
			Assert.Contains("<h1>Title</h1>", html);
			Assert.Contains("<li>one", html);
			Assert.Contains("type=\"checkbox\"", html);
			Assert.Contains("<th>A</th>", html);
			Assert.Contains("<td>2</td>", html);
			Assert.Contains("<a href=\"http://x.example/\">link</a>", html);
			Assert.Contains("<img src=\"p.png\" alt=\"pic\" />", html);
		}

		[Fact]
		public void ThemeCssIsValidUnderACommaCultureAndKeepsPerKindSettings()
		{
			var theme = new Theme();
			theme.SetItalic(ParagraphType.Heading2, true);
			CultureInfo culture = CultureInfo.CurrentCulture;
			// A culture that writes decimals with a comma; the finally block restores the caller's
			// culture even if GetCSS throws.
			var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
			comma.NumberFormat.NumberDecimalSeparator = ",";
			CultureInfo.CurrentCulture = comma;
			string css;
			try
			{
				css = theme.GetCSS("body", out _);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}

			// Under the comma culture the numbers still use a point, so ",0.4);" is an argument
			// separator followed by 0.4, not a decimal comma.
			Assert.Contains("line-height: 1.4;", css);
			Assert.Contains(",0.4);", css);
			// The italic setting is added to h2's rule without dropping its family and weight;
			// line endings are normalised to LF before matching.
			Assert.Contains("body h2 {\n  font-family: 'Roboto';\n  font-weight: 800;\n  font-style: italic;", css.Replace("\r\n", "\n"));
			Assert.Contains("font-family: Roboto Mono;", css);
		}

		[Fact]
		public void ConvertMarkdownToTextStripsTheDialect()
		{
			// The heading marker, bullet and link syntax are removed; the link text is kept.
			Assert.Equal("Title\none\nsee link and more", KezaUtilities.ConvertMarkdownToText("## Title\n* one\nsee [link](http://x.example/) and more"));
		}

		[Fact]
		public void TextOperationsAfterADeleteWithNoInsertTextMove()
		{
			// Both offsets index the original "a xx b". Removing 3 characters at 2 drops "xx ",
			// and the insert at 6, the original end, still lands after "b".
			Assert.Equal("a b!", TextOp.ExecuteTextOperations("a xx b", new List<TextOp> { new TextOp(2, 3, null), new TextOp(6, 0, "!") }));
		}

		[Fact]
		public void WriteImageAsPngReplacesALongerFile()
		{
			string folder = Directory.CreateTempSubdirectory("keza").FullName;
			string source = Path.Combine(folder, "in.png"), fresh = Path.Combine(folder, "fresh.png"), old = Path.Combine(folder, "old.png");
			using (var bitmap = new SKBitmap(4, 4))
			{
				Assert.True(KezaUtilities.SaveBitmap(bitmap, source, SKEncodedImageFormat.Png, 100));
			}
			// The old file is 100000 zero bytes, far longer than the PNG. It equals the fresh file
			// only if writing over it leaves no trailing bytes.
			File.WriteAllBytes(old, new byte[100000]);
			KezaUtilities.WriteImageAsPng(source, fresh);
			KezaUtilities.WriteImageAsPng(source, old);
			Assert.Equal(File.ReadAllBytes(fresh), File.ReadAllBytes(old));
		}
	}

	/// <summary>
	/// The same class defines and joins the collection, so its tests never run beside others while
	/// the preference is changed.
	/// </summary>
	[CollectionDefinition(nameof(JoinedLinesTests), DisableParallelization = true)]
	[Collection(nameof(JoinedLinesTests))]
	public class JoinedLinesTests
	{
		/// <summary>
		/// Runs with adjacent lines joined into one paragraph; the preference is shared, so these
		/// tests run alone.
		/// </summary>
		private static void WithJoinedLines(Action test)
		{
			KezaPreferences.JoinAdjacentLinesIntoParagraph = true;
			try
			{
				test();
			}
			finally
			{
				// This sets the preference back to false, not to whatever value it held before.
				KezaPreferences.JoinAdjacentLinesIntoParagraph = false;
			}
		}

		[Fact]
		public void ParagraphTextAroundALaterLineIsJoinedWithSingleSpaces()
		{
			WithJoinedLines(() =>
			{
				var document = new Document(DocumentType.Markdown);
				document.Load("alpha beta\ngamma delta\neps\nzeta");
				document.GetParagraphFromLogicalLine(2, out string line, out string previous, out string next, false);
				Assert.Equal(("alpha beta gamma delta ", "eps", " zeta"), (previous, line, next));
			});
		}
	}
}
