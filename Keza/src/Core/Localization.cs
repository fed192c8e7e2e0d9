/*
 * Holds user-visible labels for clipboard and spelling commands as writable static strings that
 * callers can replace.
 */
using System;

namespace Keza.Core
{
    public static class Localization
    {
        public static String Copy = "Copy";
        public static String Cut = "Cut";
        public static String Paste = "Paste";
        public static String IgnoreAll = "Ignore All";
        public static String AddToDictionary = "Add to Dictionary";
        public static String NoSuggestions = "(No Spelling Suggestions)";
    }
}
