/*
 * Checks the block-level helpers in MarkdownParseUtilities one line at a time. They cover
 * paragraph type, justification and blockquote prefix, prefix lengths, and the prefix repeated on
 * a new line. They also cover table detection, column positions, indents per paragraph type, and
 * finding links, images and style attributes.
 */
using System.Collections.Generic;
using Keza.Model;
using SkiaSharp;
using Xunit;

namespace Keza.Tests
{
	/// <summary>
	/// The block-level rules of the dialect that the document and sheet jobs rest on.
	/// </summary>
	public class MarkdownParseTests
	{
		[Theory]
		[InlineData("plain", ParagraphType.Normal, Justification.Left, 0, 0, 0, "")]
		[InlineData("\tplain", ParagraphType.Normal, Justification.Left, 0, 0, 0, "")]
		[InlineData("## T", ParagraphType.Heading2, Justification.Left, 0, 0, 3, "")]
		[InlineData("####### T", ParagraphType.Normal, Justification.Left, 0, 0, 0, "")]
		[InlineData("#tag", ParagraphType.Normal, Justification.Left, 0, 0, 0, "")]
		[InlineData("\t\t- a", ParagraphType.BulletTodo, Justification.Left, 0, 0, 4, "\t\t- ")]
		[InlineData("+ a", ParagraphType.BulletDone, Justification.Left, 0, 0, 2, "- ")]
		[InlineData("9. a", ParagraphType.BulletOrdered, Justification.Left, 0, 0, 3, "10. ")]
		[InlineData("> > * a", ParagraphType.BulletUnordered, Justification.Left, 2, 4, 6, "> > * ")]
		[InlineData("<->T", ParagraphType.Normal, Justification.Center, 0, 3, 3, "<->")]
		[InlineData("> ->## T", ParagraphType.Heading2, Justification.Right, 1, 4, 7, "> ->")]
		[InlineData("---", ParagraphType.HR, Justification.Left, 0, 0, 0, "")]
		[InlineData("```cs", ParagraphType.Code, Justification.Left, 0, 0, 0, "")]
		[InlineData("    x", ParagraphType.Code, Justification.Left, 0, 0, 4, "    ")]
		[InlineData("|a|b|", ParagraphType.Normal, Justification.Left, 0, 0, 1, "|")]
		public void ParagraphTypesAndPrefixes(string line, ParagraphType type, Justification justification, int blockquoteLevel, int blockquoteAndJustifyLength, int prefixLength, string repeatablePrefix)
		{
			// A second line is appended, so each case is parsed as a line with text after it. The
			// lambda gives Left as the theme justification for every type. The out length covers
			// only the blockquote and justification marks: "> ->## T" has level 1 and length 4,
			// while its prefix length of 7 also takes "## ".
			Assert.Equal(type, MarkdownParseUtilities.GetParagraphType(line + "\nnext", "", out Justification j, out int level, out int length, t => Justification.Left));
			Assert.Equal((justification, blockquoteLevel, blockquoteAndJustifyLength), (j, level, length));
			Assert.Equal(prefixLength, MarkdownParseUtilities.GetParagraphPrefixLength(line));
			// The repeatable prefix is what a new line after this one starts with. A done bullet
			// "+ a" continues as "- ", "9. a" continues as "10. ", and headings or HR repeat
			// nothing.
			Assert.Equal(repeatablePrefix, MarkdownParseUtilities.GetRepeatablePrefix(line));
			// The heading level read from the line must agree with the level of its parsed type.
			// For example, seven hashes parse as Normal.
			Assert.Equal(MarkdownParseUtilities.GetHeadingLevel(type), MarkdownParseUtilities.GetHeadingLevel(line));
		}

		[Theory]
		[InlineData("|a|b|", true, 4, new[] { 1, 3, 5 })]
		[InlineData("<->| x |", true, 3, new[] { 4, 8 })]
		[InlineData("|", true, 2, new[] { 1 })]
		[InlineData("a|b", false, 0, new[] { 2 })]
		public void TableRowsAndColumns(string line, bool isTable, int columns, int[] columnIndexes)
		{
			// Column indexes are the offsets just after each pipe: the pipes at 0, 2 and 4 in
			// "|a|b|" give 1, 3 and 5. "|a|b|" counts 4 columns and a lone "|" counts 2. "a|b" is
			// not a table, yet still reports 2.
			Assert.Equal(isTable, MarkdownParseUtilities.IsPartOfTable(line, out int tableColumns));
			Assert.Equal(columns, tableColumns);
			Assert.Equal(columnIndexes, MarkdownParseUtilities.GetColumnIndexesFromTableLine(line));
		}

		[Theory]
		[InlineData(ParagraphType.BulletUnordered, 1, 0, false, 0.9f, 4f, 0f)]
		[InlineData(ParagraphType.BulletOrdered, 0, 1, false, 2.9f, 4f, 2f)]
		[InlineData(ParagraphType.Normal, 2, 1, false, 2f, 6f, 2f)]
		[InlineData(ParagraphType.Heading1, 1, 0, false, 0f, 0f, 0f)]
		[InlineData(ParagraphType.BulletTodo, 1, 1, true, 0f, 0f, 0f)]
		public void Indents(ParagraphType type, int tabCount, int blockquoteLevel, bool isTable, float firstRow, float otherRows, float right)
		{
			// In these cases, headings and table rows get no indent at all. One blockquote level
			// gives a right indent of 2, and an ordered bullet starts its first row 2 further in
			// than an unordered one.
			MarkdownParseUtilities.GetIndents(type, tabCount, blockquoteLevel, isTable, out float firstLineIndent, out float otherLineIndent, out float rightIndent);
			Assert.Equal((firstRow, otherRows, right), (firstLineIndent, otherLineIndent, rightIndent));
		}

		[Fact]
		public void LinksImagesAndAttributes()
		{
			string text = "a [n](http://x) [![t](i.png)](u) ![p](q.png#$width=50p$)";
			var found = new List<string>();
			// FindTaggedLinks reports each link's index, text and address, including a link
			// wrapped round an image. FindImageAddresses reports where each address starts: 22 for
			// i.png nested inside that link. A #$width=50p$ suffix stays part of the address.
			MarkdownParseUtilities.FindTaggedLinks(text, m => found.Add($"{m.Index}:{m.Groups[1].Value}:{m.Groups[2].Value}"));
			MarkdownParseUtilities.FindImageAddresses(text, (index, address) => found.Add($"{index}:{address}"));
			Assert.Equal(new[] { "2:n:http://x", "16:![t](i.png):u", "22:i.png", "38:q.png#$width=50p$" }, found);
			// A line counts as an image only if the image is all it holds, whitespace aside.
			Assert.True(MarkdownParseUtilities.IsMarkdownImage(" ![p](q.png) "));
			Assert.False(MarkdownParseUtilities.IsMarkdownImage("x ![p](q.png)"));

			Assert.Equal(":(style=\"color:#ff0000;font-size:2em\"):", MarkdownParseUtilities.GetAttributesString("t:(style=\"color:#ff0000;font-size:2em\"):", out int start, out int length));
			// The attribute block starts at 1, just after "t", and runs 39 characters.
			Assert.Equal((1, 39), (start, length));
			StyleInfo style = MarkdownParseUtilities.GetStyleInfo(":(style=\"color:#ff0000;font-size:2em\"):");
			// GetStyleInfo turns the color into an SKColor and keeps the font size as the string
			// "2em". Members left unset come back empty or null.
			Assert.Equal((SKColors.Red, SKColor.Empty, null, "2em"), (style.color, style.backgroundColor, style.fontFamily, style.fontSize));
		}
	}
}
