using System;
using System.Text;

namespace MinePortal
{
    // One canonical way to decide "does this typed key equal that stored waypoint
    // tag". Letter case and all whitespace are ignored, ё is read as е, and a
    // trailing "плюс" is read as "+"; otherwise the comparison is exact.
    //   Matches("Порт + Домой", "порт+домой") == true   (case + whitespace)
    //   Matches("Порт", "Порт2") == false                (extra char)
    //   Matches("Свеплюс", "све+") == true               (trailing "плюс")
    internal static class KeyMatch
    {
        private const string PlusWord = "плюс";

        // Normalize a key for comparison: trim, lower-case, drop every whitespace
        // character and fold ё into е.
        //
        // This is exact equality over the normalised string, never substring.
        //
        // A trailing "плюс" (spaced or fused onto the preceding word) is then
        // replaced by "+". A key that is only the word "плюс" is left as it is,
        // and a "плюс" elsewhere in the key is not changed.
        public static string Normalize(string text)
        {
            // Null reads as empty, so a null key never matches.
            if (text == null) return "";
            var sb = new StringBuilder(text.Length);
            // Lower-casing first turns 'Ё' into 'ё', so the fold below catches both cases.
            string trimmed = text.Trim().ToLowerInvariant();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsWhiteSpace(c)) continue;
                sb.Append(c == 'ё' ? 'е' : c);
            }

            string normalized = sb.ToString();

            // Runs after whitespace removal, so "све плюс" and "свеплюс" both become "све+". The
            // length test leaves a bare "плюс" unchanged rather than turning it into "+".
            if (normalized.Length > PlusWord.Length && normalized.EndsWith(PlusWord, StringComparison.Ordinal))
                normalized = normalized.Substring(0, normalized.Length - PlusWord.Length) + "+";

            return normalized;
        }

        public static bool Matches(string tag, string key)
        {
            string k = Normalize(key);
            // An empty key never matches, even an empty or null tag.
            return k.Length > 0 && Normalize(tag) == k;
        }
    }
}
