/*
 * These tests check WindowsSpellChecker against the small .dic/.aff dictionary in the test output.
 * They cover recognition and suggestions with a given or null language, learned words that persist
 * across separate Init calls versus ignored words that do not, and misspelling offsets recorded on
 * a TextLine.
 */
using System;
using System.IO;
using Keza.Model;
using Keza.View;
using Keza.Windows;
using SkiaSharp;
using Xunit;

namespace Keza.Tests
{
	/// <summary>
	/// The install folder is the test output, which holds TestData/Dictionaries/en_US.dic and .aff
	/// (hello, world, spell); learned words go to a fresh app folder.
	/// </summary>
	public class WindowsSpellCheckerTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test and disposes it afterwards, so each test gets
		/// its own empty app folder.
		/// </summary>
		private readonly string appDir = Directory.CreateTempSubdirectory("keza-spelling").FullName;

		public void Dispose()
		{
			Directory.Delete(appDir, true);
		}

		private WindowsSpellChecker NewChecker(string language = "en-US")
		{
			var checker = new WindowsSpellChecker();
			checker.Init(language, appDir, AppContext.BaseDirectory);
			return checker;
		}

		[Theory]
		[InlineData("en-US")]
		[InlineData(null)]
		public void MisspelledWordIsFoundWithSuggestions(string language)
		{
			var checker = NewChecker(language);

			Assert.True(checker.IsSpelledCorrectly("hello"));
			Assert.False(checker.IsSpelledCorrectly("helo"));
			Assert.Contains("hello", checker.GetCorrectionSuggestions("helo"));
		}

		[Fact]
		public void LearnedWordIsKeptAcrossInitAndIgnoredWordOnlyForTheSession()
		{
			var checker = NewChecker();
			checker.LearnWord("keza");
			checker.IgnoreWord("zork");
			Assert.True(checker.IsSpelledCorrectly("zork"));

			// A second checker on the same app folder sees only what was saved there: the learned
			// word, not the ignored one.
			var next = NewChecker();
			Assert.True(next.IsSpelledCorrectly("keza"));
			Assert.False(next.IsSpelledCorrectly("zork"));
		}

		[Fact]
		public void MisspelledWordIsMarkedOnItsTextLine()
		{
			// The cursor (at 0,0) is on another line, so no word is skipped.
			var sequence = new TextSequence("helo world", new TextPosition(1, 0), 16, 400, TextSequence.TextStyle.Normal, "Arial", false,
				SKColors.Black, SKColors.Transparent, SKColors.Transparent, null, 0, 1);
			using (var line = new TextLine(ParagraphType.Normal, 0, Justification.Left, 1000, 0))
			{
				line.AddSequence(sequence);

				Assert.True(line.Spellcheck(NewChecker(), new CursorInfo()));
				// The offsets mark where misspelling marking switches on and off: "helo" covers
				// characters 0 to 3, so it starts at 0 and stops at 4. The correctly spelled
				// "world" adds no offsets.
				Assert.Equal(new[] { 0, 4 }, sequence.MisspellingToggleOffsets);
			}
		}
	}
}
