using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WeCantSpell.Hunspell;
using WelreLio.Sys.Logging;

namespace Keza.Windows
{
    /// <summary>
    /// Hunspell spell checker. The .dic/.aff pair for the language is looked for anywhere under the
    /// install folder; words the user learns are kept in a file under the app folder, ignored words
    /// only for the session. Free of WPF so that it can be tested on any system.
    /// </summary>
    public class WindowsSpellChecker : SpellChecker
    {
        private static readonly ILogger logger = LogManager.GetLogger("Keza.Windows.WindowsSpellChecker");

        private WordList wordList;
        private string learnedWordsPath;
        private HashSet<string> learnedWords = new HashSet<string>();
        private HashSet<string> ignoredWords = new HashSet<string>();

        /// <summary>
        /// A null or unsupported language falls back to en-US. Never throws: without a dictionary
        /// every word counts as spelled correctly.
        /// </summary>
        public override void Init(string languageString, string appBaseDir, string installDir)
        {
            // "en-US" is looked for as en_US.dic, "de" as de.dic or de_*.dic.
            string name = (SupportedSpellcheckLanguages.Contains(languageString) ? languageString : "en-US").Replace('-', '_');
            try
            {
                string dic = Directory.EnumerateFiles(installDir, "*.dic", SearchOption.AllDirectories)
                    .Select(f => new { Path = f, Name = Path.GetFileNameWithoutExtension(f).Replace('-', '_') })
                    .Where(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || f.Name.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f.Name.Length)
                    .Select(f => f.Path)
                    .FirstOrDefault();
                if (dic == null)
                {
                    logger.Warn(LogMessage.Create($"No dictionary for {name} under {installDir}"));
                }
                else
                {
                    wordList = WordList.CreateFromFiles(dic, Path.ChangeExtension(dic, ".aff"));
                }

                learnedWordsPath = Path.Combine(appBaseDir, $"learned-words-{name}.txt");
                if (File.Exists(learnedWordsPath))
                {
                    learnedWords = new HashSet<string>(File.ReadAllLines(learnedWordsPath).Where(w => w.Length > 0));
                }
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create($"Could not load the {name} spelling dictionary: {e}"));
            }
        }

        public override void Dispose()
        {
            wordList = null;
        }

        public override bool IsSpelledCorrectly(string word)
        {
            return wordList == null || ignoredWords.Contains(word) || learnedWords.Contains(word) || wordList.Check(word);
        }

        public override List<string> GetCorrectionSuggestions(string word)
        {
            return wordList == null ? new List<string>() : wordList.Suggest(word).ToList();
        }

        public override void LearnWord(string word)
        {
            if (!learnedWords.Add(word) || learnedWordsPath == null)
            {
                return;
            }
            try
            {
                File.AppendAllLines(learnedWordsPath, new[] { word });
            }
            catch (Exception e)
            {
                // Kept for the session when the app folder can't be written.
                logger.Error(LogMessage.Create($"Could not save learned word to {learnedWordsPath}: {e}"));
            }
        }

        public override void IgnoreWord(string word)
        {
            ignoredWords.Add(word);
        }
    }
}
