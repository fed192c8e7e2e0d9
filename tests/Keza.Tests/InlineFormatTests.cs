/*
 * Exercises the inline-marker layer: applying and removing bold, italic and strike through
 * Document, and the MarkdownParseUtilities scans beneath it. Those scans list toggle flags, find
 * redundant markers, convert between the traditional and the non-interfering marker sets, report
 * indivisible runs and match marker pairs. Most cases are theories whose expected value is one
 * compact string built from the results, so a failing case shows the whole sequence at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Keza.Model;
using Xunit;

namespace Keza.Tests
{
	public class InlineFormatTests
	{
		/// <summary>
		/// Md holds the usual marker characters such as ** and *. Ni holds the single private-use
		/// characters used in their place, as MarkersConvertBetweenSets shows.
		/// </summary>
		private static readonly FormatTagInfo[] Md = MarkdownParseUtilities.traditionalMarkdownFormatTagInfos;
		private static readonly FormatTagInfo[] Ni = MarkdownParseUtilities.nonInterferingMarkdownFormatTagInfos;

		private static TextPosition P(int offset) => new TextPosition(0, offset);

		[Theory]
		[InlineData(ToggleFormatFlagType.Bold, "alpha **beta** gamma")]
		[InlineData(ToggleFormatFlagType.Italic, "alpha *beta* gamma")]
		[InlineData(ToggleFormatFlagType.Strike, "alpha -beta- gamma")]
		public void DocumentAppliesAndRemovesFormatting(ToggleFormatFlagType type, string formatted)
		{
			Document doc = new Document(DocumentType.Markdown);
			doc.Load("alpha beta gamma");
			CursorState cursor = new CursorState(new CursorInfo());

			// Offsets 6 to 10 cover "beta" in "alpha beta gamma". The out positions are where the
			// word sits after the opening marker is inserted, so GetTextRange over them gives
			// "beta" without the markers.
			doc.ApplyFormatting(type, P(6), P(10), out TextPosition start, out TextPosition end, ActionSource.User, cursor);
			Assert.Equal(formatted, doc.GetLogicalLine(0));
			Assert.Equal("beta", doc.GetTextRange(start, end));
			Assert.Equal(FormattingState.On, doc.GetFormattingState(type, start, end, cursor));
			Assert.Equal(FormattingState.Off, doc.GetFormattingState(type, P(0), P(5), cursor));
			// Offset 0 up to end spans plain "alpha " and formatted "beta", hence Mixed.
			Assert.Equal(FormattingState.Mixed, doc.GetFormattingState(type, P(0), end, cursor));

			// Removal takes the shifted positions returned by ApplyFormatting, not the original 6
			// to 10.
			doc.RemoveFormatting(type, start, end, out _, out _, ActionSource.User, cursor);
			Assert.Equal("alpha beta gamma", doc.GetLogicalLine(0));
			Assert.Equal(FormattingState.Off, doc.GetFormattingState(type, P(6), P(10), cursor));
		}

		[Theory]
		[InlineData(ToggleFormatFlagType.Bold, "a **b** c **d** e", 2, 15, "a **b c d** e")]
		[InlineData(ToggleFormatFlagType.Italic, "*abcd*", 2, 4, "*a*bc*d*")]
		public void DocumentMergesAndSplitsRuns(ToggleFormatFlagType type, string text, int start, int end, string expected)
		{
			Document doc = new Document(DocumentType.Markdown);
			doc.Load(text);
			// First case: offsets 2 to 15 cover all of "**b** c **d**", so both bold runs and the
			// plain text between them merge into one run. Second case: "bc" inside "*abcd*" is
			// already italic, so applying italic turns it off there and splits the run in two.
			doc.ApplyFormatting(type, P(start), P(end), out _, out _, ActionSource.User, new CursorState(new CursorInfo()));
			Assert.Equal(expected, doc.GetLogicalLine(0));
		}

		[Theory]
		[InlineData("*a **b** c*", ParagraphType.Normal, 0, "System+0 Italic+1 System-1 System+3 Bold+5 System-5 Bold-6 System+6 System-8 Italic-10 System+10 System-11")]
		[InlineData("**a *b", ParagraphType.Normal, 0, "")]
		[InlineData("**a **b**", ParagraphType.Normal, 0, "System+0 Bold+2 System-2 Bold-7 System+7 System-9")]
		[InlineData("`*a*` x", ParagraphType.Normal, 0, "System+0 System-1 Code+1 System+4 Code-4 System-5")]
		[InlineData("well-known -gone-", ParagraphType.Normal, 0, "System+11 System-12 Strike+12 System+16 Strike-16 System-17")]
		[InlineData("x^2 y H~2~O", ParagraphType.Normal, 0, "System+1 System-2 Superscript+2 Superscript-3 System+7 System-8 Subscript+8 System+9 Subscript-9 System-10")]
		[InlineData("|*a|b*|", ParagraphType.Normal, 0, "")]
		[InlineData("> ## T", ParagraphType.Heading2, 2, "System+0 System-2 System+2 Heading+2 Heading-4 System-5")]
		[InlineData("\t- a\tb", ParagraphType.BulletTodo, 0, "Tabs+0 Symbols+1 Tabs-1 Symbols-2 Tabs+4 Tabs-5")]
		[InlineData("---", ParagraphType.HR, 0, "HorizonalRule+0 HorizonalRule-3")]
		[InlineData("[n](brain:x)", ParagraphType.Normal, 0, "System+0 System-1 LinkText+1 System+2 LinkText-2 BrainLink+3 System-12 BrainLink-12")]
		[InlineData(":{:{a}:}:", ParagraphType.Normal, 0, "System+0 SpanStartTag+0 System-2 System+2 Span+2 SpanStartTag-2 SpanStartTag+2 System-4 Span+4 SpanStartTag-4 System+5 Span-5 SpanEndTag+5 System-7 System+7 Span-7 SpanEndTag-7 SpanEndTag+7 System-9 SpanEndTag-9")]
		[InlineData("a 😀 ж", ParagraphType.Normal, 0, "Emoji+2 Emoji-4 ExtendedCharacters+5 ExtendedCharacters-6")]
		public void FlagsOfMarkers(string text, ParagraphType type, int bqJustLength, string expected)
		{
			// Each flag prints as its name, + for on or - for off, and its offset, and markers
			// come wrapped in System flags. In "**a **b**" the ** at offset 4 yields no flag, so
			// bold runs from 2 to 7. Unmatched markers and markers split by table pipes yield
			// nothing. A hyphen inside "well-known" is not strike. bqJustLength 2 skips "> " in
			// the heading case. The emoji spans offsets 2 to 4 because it takes two UTF-16 units.
			var flags = MarkdownParseUtilities.FindToggleFormatFlags(text, type, 0, bqJustLength, Md);
			Assert.Equal(expected, String.Join(" ", flags.Select(f => f.flag + (f.isTurningOn ? "+" : "-") + f.position)));
		}

		[Fact]
		public void FlagsInsideALinkCarryItsTextsAndParagraphOffsets()
		{
			// With the paragraph text "p " given, positions come out 3 higher than in the link
			// text: the bold marker at 1 opens bold at 6. Every flag below offset 13 carries the
			// link address "u" as resourceText.
			var flags = MarkdownParseUtilities.FindToggleFormatFlags("[**n**](u) x", "p ", "", ParagraphType.Normal, 0, 0, Md);
			Assert.All(flags.Where(f => f.position < 13), f => Assert.Equal("u", f.resourceText));
			Assert.Equal("LinkText+4 Bold+6 Bold-7 LinkText-9", String.Join(" ", flags.Where(f => f.flag == ToggleFormatFlagType.LinkText || f.flag == ToggleFormatFlagType.Bold).Select(f => f.flag + (f.isTurningOn ? "+" : "-") + f.position)));
			Assert.Null(flags.Last().linkText);
		}

		[Theory]
		[InlineData(ToggleFormatFlagType.Italic, "*a**b*", "2,1 3,1")]
		[InlineData(ToggleFormatFlagType.Bold, "****x", "0,2 2,2")]
		[InlineData(ToggleFormatFlagType.Italic, "*a* *b*", "")]
		[InlineData(ToggleFormatFlagType.Bold, "\uE002\uE002a\uE002\uE002\uE002\uE002 b\uE002\uE002", "3,2 5,2")]
		public void RedundantTags(ToggleFormatFlagType type, string text, string expected)
		{
			// Each pair is the start and length of a marker that can go without changing the
			// rendering. In "*a**b*" the inner ** closes and reopens italic at once, so offsets 2
			// and 3, one character each, are redundant. Separate runs as in "*a* *b*" give none.
			// Text holding the private-use marker is read with the Ni set.
			var ranges = MarkdownParseUtilities.FindRedundantTags(type, text, ParagraphType.Normal, 0, 0, text.Contains('\uE002') ? Ni : Md);
			Assert.Equal(expected, String.Join(" ", ranges.Select(r => r.Item1 + "," + r.Item2)));
		}

		[Theory]
		[InlineData("**b** *i* `c` a_b_c _u_ -s- x^2", "\uE002\uE002b\uE002\uE002 \uE001i\uE001 \uE005c\uE005 a_b_c \uE003u\uE003 \uE004s\uE004 x\uE0072")]
		[InlineData("**a *b", "**a *b")]
		[InlineData("* [x*](a*b) *y*", "* [x*](a*b) \uE001y\uE001")]
		public void MarkersConvertBetweenSets(string markdown, string nonInterfering)
		{
			// A leading "* " is a bullet, not an italic marker, so the paragraph type must say so
			// for that asterisk to survive conversion.
			ParagraphType type = markdown.StartsWith("* ") ? ParagraphType.BulletUnordered : ParagraphType.Normal;
			// The conversion runs from Md to Ni and back, and the round trip must return the input
			// exactly. The underscores inside a_b_c, unmatched markers, and a link's text and
			// address are left as they are.
			string converted = MarkdownParseUtilities.ReplaceAllFormatFlags(markdown, "", "", type, 0, 0, Md, Ni);
			Assert.Equal(nonInterfering, converted);
			Assert.Equal(markdown, MarkdownParseUtilities.ReplaceAllFormatFlags(converted, "", "", type, 0, 0, Ni, Md));
		}

		[Theory]
		[InlineData("**b**", "0,2 3,2")]
		[InlineData("*i* t", "")]
		[InlineData("[n](http://x)", "2,11")]
		[InlineData("a ![i](p.png) :(style=\"color:#ff0000\"):", "2,11 14,25")]
		[InlineData("## T", "0,3")]
		public void IndivisibleRuns(string text, string expected)
		{
			var runs = new List<string>();
			MarkdownParseUtilities.FindAllIndivisibleText(text, false, (index, length) => runs.Add(index + "," + length));
			Assert.Equal(expected, String.Join(" ", runs));
		}

		[Theory]
		[InlineData("^a,b^ c", "^", 0, true, 0, 4, true)]
		[InlineData("x^2.", "^", 0, true, 1, 3, false)]
		[InlineData("a-b -c-", "-", 0, false, 4, 6, true)]
		[InlineData(":{a:{b}:}: :{", ":{", 1, false, 3, 6, true)]
		[InlineData("[a](http://x/~u)", "~", 0, true, -1, -1, false)]
		public void MatchedSets(string text, string marker, int startAt, bool optional, int selStart, int selEnd, bool hasEnd)
		{
			string end = marker == ":{" ? "}:" : marker;
			// The fifth argument is true only for the hyphen, so the hyphen inside "a-b" is
			// skipped and -c- matches at 4 to 6. In "x^2." the optional end lets superscript run
			// from 1 to 3 without a closing marker. With startAt 1 the nested :{ at 3 pairs with
			// }: at 6. Inside the link address the ~ finds no match, which the case marks with -1.
			bool found = MarkdownParseUtilities.FindMatchedSet(text, marker, end, startAt, marker == "-", optional, out int s, out int e, out bool h);
			Assert.Equal((selStart >= 0, selStart, selEnd, hasEnd), (found, s, e, h));
		}

		[Theory]
		[InlineData(":{ab", 0, true)]
		[InlineData(":{ab", -1, false)]
		[InlineData(":{ab", 3, false)]
		[InlineData("a}:", 1, true)]
		public void ContainsAtAcceptsAnyIndex(string text, int index, bool expected)
		{
			// ContainsAt takes any index without throwing. With -1, or with 3 on ":{ab" where the
			// two-character marker would run past the end, it returns false.
			Assert.Equal(expected, MarkdownParseUtilities.ContainsAt(text, text.Contains(":{") ? ":{" : "}:", index));
		}
	}
}
