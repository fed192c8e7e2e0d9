/*
 * Converts a markdown file to a PDF from the command line. The document is loaded and handed to an
 * offscreen organizer, which can be given a named theme. It is then written at the print page size
 * while Main blocks until the completion callback fires or five minutes pass. Exit code 2 means
 * bad usage or an unknown theme, 1 a failed load or timeout, and 0 success.
 */
using System;
using System.Threading;
using Keza;
using Keza.Model;
using Keza.View;

namespace KezaExample
{
	/// <summary>
	/// Writes a markdown file as a PDF, as the WPF view's Print does: KezaExample doc.md doc.pdf [theme]
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: KezaExample <input.md> <output.pdf> [" + String.Join("|", new ExampleThemes().GetThemeNames()) + "]");
				return 2;
			}

			Document document = new Document(DocumentType.Markdown);
			if (!document.LoadFile(args[0]))
			{
				Console.Error.WriteLine("Could not load " + args[0]);
				return 1;
			}

			OffscreenKezaOrganizer organizer = new OffscreenKezaOrganizer(document);
			if (args.Length > 2)
			{
				Theme theme = new ExampleThemes().GetTheme(args[2]);
				if (theme == null)
				{
					Console.Error.WriteLine("No theme named " + args[2]);
					return 2;
				}
				organizer.SetTheme(theme, false);
			}

			int pages = 0;
			using (var finished = new ManualResetEventSlim())
			{
				// The progress callback keeps only the latest count, so the reported page total is
				// the count from the last progress report before the finished event is set.
				organizer.SaveToPdf(args[1], KezaPreferences.PrintPageWidth, KezaPreferences.PrintPageHeight, (count, progress) => pages = count, finished.Set);
				if (!finished.Wait(TimeSpan.FromMinutes(5)))
				{
					Console.Error.WriteLine("The PDF was not written");
					return 1;
				}
			}
			Console.WriteLine($"Wrote {pages} pages to {args[1]}");
			return 0;
		}
	}
}
