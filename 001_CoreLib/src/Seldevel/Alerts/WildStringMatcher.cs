namespace Seldevel.Alerts
{
    using System.Net;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Matches addresses against a pattern in which '*' stands for any run of characters and '?'
    /// for one character.
    /// </summary>
    public class WildStringMatcher
    {
        public static readonly WildStringMatcher EverythingIsMatchingMatcher = new WildStringMatcher("*");

        private readonly Regex regex;

        public WildStringMatcher(string pattern)
        {
            regex = new Regex("^" + Regex.Escape(pattern.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        public bool IsMatch(IPAddress address) => address != null && regex.IsMatch(address.ToString());
    }
}
