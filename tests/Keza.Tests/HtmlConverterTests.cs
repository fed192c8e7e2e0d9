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

			Assert.Equal("-old- and -gone- and -x-", markdown);
		}
	}
}
