/*
 * Tests turn Markdown into a PDF through the offscreen organizer, then read the PDF back with
 * Docnet to check both the extracted text and the rendered pixels. Each test works in its own
 * temporary folder, which Dispose deletes. WritePdf loads the Markdown, applies a theme if one is
 * given, and blocks until the organizer's completion callback runs. ReadPages renders every page,
 * and CountPixels with IsRed measures how much of a page shows the solid red that RedPng produces.
 * Two tests serve files from a LoopbackServer to cover web images and font downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Docnet.Core;
using Docnet.Core.Models;
using Keza.Model;
using Keza.Type;
using Keza.View;
using SkiaSharp;
using Xunit;

namespace Keza.Tests
{
	/// <summary>
	/// PDF output as the WPF view's Print does it, read back with a PDF renderer.
	/// </summary>
	public class PdfOutputTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so tests never share the folder or the fixed
		/// doc.md and doc.pdf names.
		/// </summary>
		private readonly string folder = Directory.CreateTempSubdirectory("keza-pdf").FullName;

		public void Dispose()
		{
			// The recursive delete also removes the images and downloaded fonts that tests placed
			// under the folder.
			Directory.Delete(folder, true);
		}

		private string WritePdf(string markdown, Theme theme = null)
		{
			string path = Path.Combine(folder, "doc.md");
			File.WriteAllText(path, markdown);
			var document = new Document(DocumentType.Markdown);
			Assert.True(document.LoadFile(path));
			var organizer = new OffscreenKezaOrganizer(document);
			if (theme != null)
			{
				organizer.SetTheme(theme, false);
			}
			string pdf = Path.Combine(folder, "doc.pdf");
			// SaveToPdf finishes asynchronously, and finished.Set is the callback that ends the
			// wait; after two minutes the test fails instead of hanging.
			using (var finished = new ManualResetEventSlim())
			{
				organizer.SaveToPdf(pdf, KezaPreferences.PrintPageWidth, KezaPreferences.PrintPageHeight, null, finished.Set);
				Assert.True(finished.Wait(TimeSpan.FromMinutes(2)), "the PDF was not finished");
			}
			return pdf;
		}

		private static List<(string Text, byte[] Pixels)> ReadPages(string pdf)
		{
			var pages = new List<(string, byte[])>();
			// Rendering at the print page size keeps the image dimensions in line with the page
			// the PDF was written for.
			using (var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(KezaPreferences.PrintPageWidth, KezaPreferences.PrintPageHeight)))
			{
				for (int i = 0; i < reader.GetPageCount(); i++)
				{
					using (var page = reader.GetPageReader(i))
					{
						pages.Add((page.GetText(), page.GetImage()));
					}
				}
			}
			return pages;
		}

		private static int CountPixels(byte[] bgra, Func<byte, byte, byte, bool> match)
		{
			int count = 0;
			// The loop steps through four-byte pixels, so any trailing partial pixel is ignored.
			for (int i = 0; i + 3 < bgra.Length; i += 4)
			{
				// Fully transparent pixels are skipped, and the bytes are passed as red, green,
				// blue: bytes {0, 0, 255, 255} give r=255, g=0, b=0 and count as red.
				if (bgra[i + 3] > 0 && match(bgra[i + 2], bgra[i + 1], bgra[i]))
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// The bounds accept near-red as well, so shaded edge pixels of the image still count.
		/// </summary>
		private static bool IsRed(byte r, byte g, byte b) => r > 200 && g < 60 && b < 60;

		private static byte[] RedPng(int width = 40, int height = 30)
		{
			using (var bitmap = new SKBitmap(width, height))
			{
				bitmap.Erase(SKColors.Red);
				return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
			}
		}

		[Fact]
		public void DocumentIsWrittenWithItsHeadingsListTableCodeLinkAndImage()
		{
			File.WriteAllBytes(Path.Combine(folder, "red.png"), RedPng());
			// not-yet.png is never written, so that image is absent while the rest of the page
			// must still print.
			string pdf = WritePdf("# Keza Heading\n\nSome `inline code` and a [link](https://example.com/).\n\n* first item\n* second item\n\n|Name|Value|\n|alpha|one|\n\n![red](red.png)\n\n![not yet](not-yet.png)\n");

			var page = Assert.Single(ReadPages(pdf));
			foreach (string text in new[] { "Keza Heading", "inline code", "link", "first item", "second item", "Name", "alpha", "one" })
			{
				Assert.Contains(text, page.Text);
			}
			// Seeing "](" would mean the link markup was printed as raw text.
			Assert.DoesNotContain("](", page.Text);
			// The 40×30 image covers 1200 pixels at natural size, well above this threshold.
			Assert.True(CountPixels(page.Pixels, IsRed) > 100, "the image is drawn");
		}

		[Fact]
		public void LongDocumentPrintsEachLineOnceInOrderAndEndsOnAPageWithText()
		{
			string pdf = WritePdf(String.Join("\n\n", Enumerable.Range(1, 1400).Select(i => $"Line number {i} of the list.")) + "\n");

			var pages = ReadPages(pdf);
			// The numbers are gathered across pages in order, so a line dropped or repeated at a
			// page break fails the equality check.
			var printed = pages.SelectMany(page => Regex.Matches(page.Text, @"Line number (\d+)").Select(match => Int32.Parse(match.Groups[1].Value)));
			Assert.Equal(Enumerable.Range(1, 1400), printed);
			Assert.Contains("Line number 1400", pages.Last().Text);
		}

		[Fact]
		public void ImageTallerThanThePageIsPrintedAndTheTextAfterItToo()
		{
			File.WriteAllBytes(Path.Combine(folder, "phone.png"), RedPng(1080, 2400));
			string pdf = WritePdf("# Screenshot\n\nHere is the app:\n\n![app](phone.png)\n\nThat was the app.\n");

			var pages = ReadPages(pdf);
			Assert.Contains(pages, page => CountPixels(page.Pixels, IsRed) > 100000);
			Assert.Contains("That was the app.", pages.Last().Text);
		}

		[Fact]
		public void ThemeFromExampleThemesColoursThePages()
		{
			Theme dark = new ExampleThemes().GetTheme("Dark");
			string pdf = WritePdf("Dark page", dark);

			byte[] pixels = ReadPages(pdf)[0].Pixels;
			var background = dark.BackgroundColor;
			// The first three bytes are the top-left pixel in blue, green, red order, which must
			// match the theme background.
			Assert.Equal(new byte[] { background.Blue, background.Green, background.Red }, pixels.Take(3));
		}

		[Fact]
		public void ImagesFromHttpAreDrawnAndFailingOnesShowThePlaceholder()
		{
			using (var server = new LoopbackServer(new Dictionary<string, byte[]> { ["red.png"] = RedPng() }, TimeSpan.FromMilliseconds(500)))
			{
				KezaImage gone = KezaImageManager.Instance.GetImageForAddress(server.BaseUrl + "gone.png", folder);
				string pdf = WritePdf($"![web]({server.BaseUrl}red.png)\n\n![gone]({server.BaseUrl}gone.png)\n");

				Assert.True(CountPixels(ReadPages(pdf)[0].Pixels, IsRed) > 100, "the web image is drawn");
				Assert.True(gone.IsShowingPlaceholder);
				gone.Release();
			}
		}

		[Fact]
		public void FontFamilyThatIsNotBundledIsDownloadedAndLoaded()
		{
			var zip = new MemoryStream();
			using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
			using (var entry = archive.CreateEntry("KezaTestSans-Regular.ttf").Open())
			using (var font = Assembly.GetAssembly(typeof(Document)).GetManifestResourceStream("KezaCore.Fonts.Roboto-Regular.ttf"))
			{
				// leaveOpen keeps the MemoryStream usable after the archive is disposed, and
				// disposing the archive is what completes the zip.
				font.CopyTo(entry);
			}
			using (var server = new LoopbackServer(new Dictionary<string, byte[]> { ["Keza_Test_Sans.zip"] = zip.ToArray() }))
			{
				// Both preferences are static, so these settings stay in effect after the test.
				KezaPreferences.FontDownloadBase = server.BaseUrl;
				KezaPreferences.FontFolderPath = Path.Combine(folder, "Fonts");
				string[] family = { "Keza Test Sans" };

				// The first lookup finds nothing, and the loop polls every 100 ms for up to 100
				// tries (about ten seconds).
				Assert.Null(TypefaceManager.Instance.FindFirstAvailableFontFamily(family, false));
				for (int i = 0; i < 100 && TypefaceManager.Instance.FindFirstAvailableFontFamily(family, false) == null; i++)
				{
					Thread.Sleep(100);
				}
				Assert.Equal("Keza Test Sans", TypefaceManager.Instance.FindFirstAvailableFontFamily(family, false));
				// The download is a copy of bundled Roboto, registered under its folder's name; that
				// name must find the copy, not the bundled face.
				Assert.NotSame(TypefaceStorage.GetSKTypeface("Roboto", 400, 5, SKFontStyleSlant.Upright, false),
					TypefaceStorage.GetSKTypeface("Keza Test Sans", 400, 5, SKFontStyleSlant.Upright, false));
			}
		}
	}
}
