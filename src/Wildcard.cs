using System;
using System.Text.RegularExpressions;

namespace SLHook
{
    /// <summary>
    /// Text matching for selectors: '*' stands for any run of characters, none included, and '?' for
    /// one character; case-sensitive.
    /// </summary>
    static class Wildcard
    {
        public static Boolean equalsOrMatch(String text, String pattern)
        {
            if (text == null)
                return false;
            if (text.Equals(pattern))
                return true;

            String regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "\\z";
            return Regex.IsMatch(text, regex, RegexOptions.Singleline);
        }
    }
}
