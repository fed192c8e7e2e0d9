/*
 * Base for spell checkers, which fill in the abstract checking, suggestion and word-learning
 * methods for one language. It also runs a shared background loop. Callers register actions with
 * AddSpellcheckAction and remove them with RemoveSpellcheckAction. The first registration starts a
 * pool-thread loop that keeps running every registered action until the list is empty.
 * PopulateSuggestions builds the correction entries for a word through the abstract
 * IsSpelledCorrectly and GetCorrectionSuggestions, matching the word's capitalisation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace Keza
{
    public abstract class SpellChecker
    {
        public static List<string> SupportedSpellcheckLanguages = new List<string> { 
        	"en-US", 
        	"en-GB", 
        	"da",
        	"de", 
        	"es", 
        	"fr", 
        	"it", 
        	"nb-NO",
        	"nl",
        	"nn-NO",
        	"pl", 
        	"pt-BR",
        	"pt-PT",
        	"sv" };

        private static readonly ILogger logger = LogManager.GetLogger("Keza.SpellChecker");

        private static List<Action> spellcheckActions = new List<Action>();
        private static readonly object spellcheckActionsLock = new object();
        private static bool isActionsLoopRunning = false;

        protected SpellChecker()
        {
        }

        public abstract void Init(string languageString, string appBaseDir, string installDir);

        public abstract void Dispose();

        public abstract bool IsSpelledCorrectly(string word);

        public abstract List<string> GetCorrectionSuggestions(string word);

        public abstract void LearnWord(string word);

        public abstract void IgnoreWord(string word);

        /// <summary>
        /// Actions are kept in a list changed from the caller's thread under a lock, while the
        /// loop runs a copy of it on a pool thread.
        /// </summary>
        public static void AddSpellcheckAction(Action action)
        {
            lock (spellcheckActionsLock)
            {
                spellcheckActions.Add(action);
            }
            StartActionsLoop();
        }

        public static void RemoveSpellcheckAction(Action action)
        {
            lock (spellcheckActionsLock)
            {
                spellcheckActions.Remove(action);
            }
        }

        private static void StartActionsLoop()
        {
            // The flag is tested and set under the lock, so concurrent calls start at most one
            // loop.
            lock (spellcheckActionsLock)
            {
                if (isActionsLoopRunning)
                {
                    return;
                }

                isActionsLoopRunning = true;
            }
            // Repeats all registered actions about every 100 ms until the list is empty, then
            // stops; a later Add restarts it. The loop finds the list empty and clears its running
            // flag under the lock an Add takes, so an action added meanwhile is never left unrun.
            Task.Run(() =>
            {
                while (true)
                {
                    Action[] actions;
                    lock (spellcheckActionsLock)
                    {
                        if (spellcheckActions.Count == 0)
                        {
                            isActionsLoopRunning = false;
                            return;
                        }
                        actions = spellcheckActions.ToArray();
                    }
                    try
                    {
                        // Actions run outside the lock from the copied array, so an action can add
                        // or remove actions without deadlocking.
                        foreach (Action action in actions)
                        {
                            action.Invoke();
                        }
                        Thread.Sleep(100);
                    }
                    catch (InvalidOperationException)
                    {
                        // Ignore, lists are modified
                    }
                    catch (Exception e)
                    {
                        logger.Error(LogMessage.Create($"Unexpected exception during spellcheck: {e}"));
                    }
                }
            });
        }

        /// <summary>
        /// A null or whitespace word becomes "", which takes no corrections and no lookup entry.
        /// When checkAsType is false, spelling is not checked at all.
        /// </summary>
        public List<Tuple<string, Action>> PopulateSuggestions(bool checkAsType, string word, Action<string, string> replace, Action<string> ignore, Action<string> learn, Action<string> lookup)
        {
            List<Tuple<string, Action>> suggestions = new List<Tuple<string, Action>>();
            if (string.IsNullOrWhiteSpace(word))
            {
                word = "";
            }

            // Examples: "Helo" gives capitalised suggestions such as "Hello". "HELO" is lowered to
            // "helo" for checking, and its suggestions are upper-cased, so "hello" becomes
            // "HELLO".
            bool shouldBeCapitalised = word != null && word.Length >= 2 && char.IsUpper(word[0]) && char.IsLower(word[1]);
            bool allCapsWord = word.ToUpper() == word;
            if (allCapsWord)
            {
                word = word.ToLower();
            }

            List<string> correctionOptions = null;
            if (checkAsType && !IsSpelledCorrectly(word))
            {
                correctionOptions = GetCorrectionSuggestions(word);
            }

            if (correctionOptions != null)
            {
                foreach (var option in correctionOptions)
                {
                    string suggest = option;
                    if (shouldBeCapitalised && !allCapsWord && suggest.Length >= 2)
                    {
                        suggest = suggest.Substring(0, 1).ToUpper() + suggest.Substring(1);
                    }
                    else if (allCapsWord)
                    {
                        suggest = suggest.ToUpper();
                    }
                    // Each entry pairs the display text with a closure that calls replace with the
                    // checked word and that suggestion.
                    suggestions.Add(new Tuple<string, Action>(suggest, () => replace(word, suggest)));
                }
                // After the corrections comes an entry whose text and action are both null.
                suggestions.Add(new Tuple<string, Action>(null, null));
            }

            if (!string.IsNullOrWhiteSpace(word) && lookup != null)
            {
                suggestions.Add(new Tuple<string, Action>(null, null));
            }

            return suggestions;
        }
    }
}
