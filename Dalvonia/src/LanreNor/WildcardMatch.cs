using System.Text.RegularExpressions;

namespace LanreNor
{
    // Matching of names against a wildcard pattern (* any run of characters, ? one character).
    public static class WildcardMatch
    {
        // True when the whole text matches the pattern, ignoring case.
        public static bool IsLike(string pattern, string text)
        {
            if (pattern == null || text == null)
                return false;
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
