/*
 * Tells whether a name fits a pattern with {Name} placeholders and, if so, returns the text each
 * placeholder covered.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RobotStudio.Services.Modeling
{
    internal static class RegexHelper
    {
        /// <summary>
        /// Matches input against a pattern holding {Name} placeholders, e.g. "Conveyor_{Length}.rslib",
        /// and returns the text of each placeholder.
        /// </summary>
        public static bool Match(string pattern, string input, out Dictionary<string, string> matches)
        {
            matches = null;
            // Regex.Escape turns "{" into "\{" but leaves "}" as it is, so each "\{Name}" becomes
            // a lazy named group. For example, "Conveyor_{Length}.rslib" matches
            // "conveyor_2000.RSLIB" with Length = "2000", because the match is case-insensitive.
            string regex = Regex.Replace(Regex.Escape(pattern), @"\\\{(\w+)}", "(?<$1>.+?)");
            Match match = Regex.Match(input, "^" + regex + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
                return false;

            matches = new Dictionary<string, string>();
            // Placeholder names are read from the raw pattern; a name that appears twice gives one
            // entry.
            foreach (Match placeholder in Regex.Matches(pattern, @"\{(\w+)}"))
            {
                string name = placeholder.Groups[1].Value;
                matches[name] = match.Groups[name].Value;
            }
            return true;
        }
    }
}
