using System;
using System.Text;

namespace MinePortal
{
    /// <summary>
    /// Key matching tolerant of case, whitespace, the ё/е spelling and the Russian
    /// "плюс" suffix.
    /// </summary>
    internal static class KeyMatch
    {
        // U+043F U+043B U+0443 U+0441 : the Cyrillic suffix that replaces "+" in the
        // Russian boss names.
        private const string PlusWord = "плюс";

        /// <summary>
        /// Lower-cased, whitespace removed, ё folded to е, and a trailing "плюс"
        /// shortened to "+".
        /// </summary>
        public static string Normalize(string text)
        {
            if (text == null)
                return "";
            StringBuilder sb = new StringBuilder(text.Length);
            // Lower-casing runs before the fold so an upper-case Ё also ends up as е.
            string bare = text.Trim().ToLowerInvariant();
            for (int i = 0; i < bare.Length; i++)
            {
                char c = bare[i];
                if (char.IsWhiteSpace(c))
                    continue;
                sb.Append(c == 'ё' ? 'е' : c);
            }
            string result = sb.ToString();
            // The length must exceed the suffix's, so a key that is only "плюс" is kept rather
            // than turned into a bare "+".
            if (result.Length > PlusWord.Length && result.EndsWith(PlusWord, StringComparison.Ordinal))
                result = result.Substring(0, result.Length - PlusWord.Length) + "+";
            return result;
        }

        /// <summary>True when the player tag and the configured key are the same boss.</summary>
        public static bool Matches(string tag, string key)
        {
            string t = Normalize(tag);
            // Two null or blank values normalize to "" and are not treated as a match.
            return t.Length > 0 && t == Normalize(key);
        }
    }
}
