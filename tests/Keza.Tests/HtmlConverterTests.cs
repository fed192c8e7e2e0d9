/*
 * Checks that HtmlConverter.ConvertToMarkdown turns pasted HTML into the editor's markup. The
 * cases cover bold, links, bullet lists, tables, all three strike tags, video links, sized images
 * and inline styles. Each result is compared with fixed text, by substring or by exact match.
 */
using Keza.Core;
using Xunit;

namespace Keza.Tests
{
	public class HtmlConverterTests
	{
		[Fact]
		public void PastedHtmlBecomesTheDialect()
		{
			string html = "<html><body><p>Some <b>bold</b> and a <a href=\"https://example.com/a\">link</a></p>"
				+ "<ul><li>one</li><li>two</li></ul>"
				+ "<table><tr><th>A</th><th>B</th></tr><tr><td>1</td><td>2</td></tr></table></body></html>";

			// Both flags after the HTML are false here. The theory below varies the third one,
			// which it names notes.
			string markdown = HtmlConverter.ConvertToMarkdown(html, false, false);

			Assert.Contains("**bold**", markdown);
			Assert.Contains("[link](https://example.com/a)", markdown);
			Assert.Contains("* one", markdown);
			Assert.Contains("* two", markdown);
			Assert.Contains("| A | B |", markdown);
			Assert.Contains("| 1 | 2 |", markdown);
		}

		[Fact]
		public void PastedStrikeBecomesTheDialectsStrikeNotSubscript()
		{
			string markdown = HtmlConverter.ConvertToMarkdown("<p><s>old</s> and <del>gone</del> and <strike>x</strike></p>", false, false);

			// All three strike tags become hyphen-delimited runs, not tildes, because the dialect
			// reads tildes as subscript, as in H~2~O in FlagsOfMarkers.
			Assert.Equal("-old- and -gone- and -x-", markdown);
		}

		[Theory]
		[InlineData("<p>See <a href=\"https://www.youtube.com/watch?v=abc\">clip</a> now</p>", false, "See [![clip](https://img.youtube.com/vi/abc/maxresdefault.jpg)](https://youtu.be/abc) now")]
		[InlineData("<p><img class=\"width-5\" src=\"https://example.com/a.png\"></p>", false, "![](https://example.com/a.png#$width=5p$)")]
		[InlineData("<p><span style=\"color:;font-weight:bold\">x</span></p>", true, ":{x:(style=\"font-weight:bold\"):}:")]
		public void PastedLinksImagesAndStylesConvert(string html, bool notes, string expected)
		{
			// In the third case the style keeps only the declaration that has a value. The empty
			// color is dropped and the span becomes :{x:(style="font-weight:bold"):}:.
			Assert.Equal(expected, HtmlConverter.ConvertToMarkdown(html, false, notes));
		}
	}
}
