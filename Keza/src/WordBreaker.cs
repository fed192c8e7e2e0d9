/*
 * Classifies characters for word handling: breaking characters, punctuation, word-joining
 * apostrophes and whitespace. It uses these sets to break text for wrapping and to count words.
 * The sets are static but are filled by the private constructor, which Instance runs on first
 * access. Every caller must therefore go through Instance before any set is consulted.
 */
using System.Collections.Generic;
using System.Linq;

namespace Keza
{
    public class WordBreaker
    {
        private static WordBreaker instance;

        public static WordBreaker Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new WordBreaker();
                }
                return instance;
            }
        }

        private static HashSet<char> breakingCharacters = new HashSet<char>();
        private static char[] breakingCharactersArray = new char[] { ' ', '-', ';', ',', ':' };
        
        private static HashSet<char> punctuationCharacters = new HashSet<char>();
        private static readonly string punctuationCharactersString = "`~!@#$%^&*()-_=+[]{}\\|;:'\",<.>/?\u00A0";
        
        private static HashSet<char> wordjoiningCharacters = new HashSet<char>();
        private static readonly string wordjoiningCharactersString = @"'";

        private static HashSet<char> whitespaceCharacters = new HashSet<char>();
        private static readonly string whitespaceCharactersString = " \t\u00A0";

        private WordBreaker()
        {
            foreach (char c in breakingCharactersArray)
            {
                breakingCharacters.Add(c);
                // The combined set is filled together with the two source sets, so
                // IsBreakingOrPunctuation agrees with IsBreaking and IsPunctuation.
                breakingAndPunctuationCharacters.Add(c);
            }

            foreach (char c in punctuationCharactersString)
            {
                punctuationCharacters.Add(c);
                breakingAndPunctuationCharacters.Add(c);
            }

            foreach (char c in wordjoiningCharactersString)
            {
                wordjoiningCharacters.Add(c);
            }
            
            foreach (char c in whitespaceCharactersString)
            {
                whitespaceCharacters.Add(c);
            }
        }

        /// <summary>
        /// Either side past the edge of the text becomes '\0'. For "ab" at position 0, left is '\0'
        /// and right is 'a'; at position 2, left is 'b' and right is '\0'.
        /// </summary>
        public void GetLeftRightCharacters(string text, int position, out char left, out char right)
        {
            if (position == 0)
            {
                left = '\0';
            }
            else
            {
                left = text[position - 1];
            }
            
            if (position < text.Length)
            {
                right = text[position];
            }
            else
            {
                right = '\0';
            }
        }

        /// <summary>
        /// '\0', breaking characters and punctuation are excluded; every other character counts as
        /// part of a word.
        /// </summary>
        public bool IsWordCharacter(char c)
        {
            if (c == '\0')
            {
                return false;
            }
            return !breakingCharacters.Contains(c)
                && !punctuationCharacters.Contains(c);
        }

        /// <summary>
        /// Applies the same test as IsWordCharacter.
        /// </summary>
        public bool Is(char c)
        {
            if (c == '\0')
            {
                return false;
            }
            return !breakingCharacters.Contains(c)
                && !punctuationCharacters.Contains(c);
        }
        
        /// <summary>
        /// Clamps breakPosition to the range 1 to Length - 1, then walks backward or forward to a
        /// breaking character with non-blank text before it. It returns the text up to and
        /// including that character.
        /// </summary>
        public string BreakText(string text, int breakPosition, bool lookBackward, out bool isMidWordBreak)
        {
            isMidWordBreak = false;
            if (breakPosition < 1)
            {
                breakPosition = 1;
            }
            if (breakPosition >= text.Length)
            {
                breakPosition = text.Length - 1;
            }
            int position = breakPosition;

            while (position < text.Length && position > 0)
            {
                bool isBreakingChar = breakingCharacters.Contains(text[position]);
                bool containsOtherText = text.Substring(0, position).Trim().Length > 0;
                if (isBreakingChar && containsOtherText)
                {
                    break;
                }
                else
                {
                    if (lookBackward)
                    {
                        position--;
                    }
                    else
                    {
                        position++;
                    }
                }
            }

            // A forward walk that reaches the end returns the whole text. For "hello world" from
            // position 8, the walk passes 'l' and 'd' and returns all 11 characters.
            if (position == text.Length)
            {
                return text;
            }

            // A backward walk that finds no break ends at 0, so the cut falls at breakPosition
            // itself. For "abcdef" with breakPosition 3, this returns "abcd" and sets
            // isMidWordBreak.
            if (position == 0)
            {
                isMidWordBreak = true;
                return text.Substring(0, breakPosition + 1);
            }

            // For "hello world" from position 8 looking backward, the walk stops at the space at
            // index 5 and returns "hello ".
            return text.Substring(0, position + 1);
        }

        /// <summary>
        /// An empty string counts as whitespace.
        /// </summary>
        public bool IsWhitespace(string text)
        {
            foreach (char c in text)
            {
                if (!IsWhitespace(c))
                {
                    return false;
                }
            }

            return true;
        }

        public bool IsWhitespace(char startChar)
        {
            return whitespaceCharacters.Contains(startChar);
        }
        
        public bool IsPunctuation(char startChar)
        {
            return punctuationCharacters.Contains(startChar);
        }

        public bool IsBreaking(char startChar)
        {
            return breakingCharacters.Contains(startChar);
        }
        
        internal bool IsJoining(char startChar)
        {
            return wordjoiningCharacters.Contains(startChar);
        }
        
        private static HashSet<char> breakingAndPunctuationCharacters = new HashSet<char>();

        public bool IsBreakingOrPunctuation(char startChar)
        {
            return breakingAndPunctuationCharacters.Contains(startChar);
        }

        /// <summary>
        /// Counts runs that start with a character that is neither breaking nor punctuation. A run
        /// continues through apostrophes and ends at the next other breaking or punctuation
        /// character. "don't stop" counts 2, while "a-b" counts 2 because the hyphen breaks.
        /// </summary>
        internal int CountWords(string text)
        {
            int wordCount = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!IsBreakingOrPunctuation(c))
                {
                    int j;
                    for (j = i; j < text.Length; j++)
                    {
                        char tc = text[j];
                        if (IsBreakingOrPunctuation(tc) && !IsJoining(tc))
                        {
                            break;
                        }
                    }

                    wordCount++;

                    // Jumps i to the end of the run, and the loop's increment then moves it onto
                    // the stopping character.
                    i = j - 1;
                }
            }
            return wordCount;
        }

        public bool ContainsBreakingOrPunctuation(string convertedInnerHtml)
        {
            foreach (char c in convertedInnerHtml)
            {
                if (IsBreakingOrPunctuation(c))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
