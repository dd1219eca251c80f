/*
 * Joins all Link header values with commas and scans them for <url>; rel=value pairs, keeping the
 * url whose rel is next.
 */
using System.Text.RegularExpressions;

namespace Alessandria.Helpers
{
    /// <summary>
    /// The links of an HTTP "Link" header (RFC 8288): &lt;url&gt;; rel="next", ...
    /// </summary>
    public class LinkHeader
    {
        public string NextLink { get; set; }

        public static LinkHeader LinksFromHeader(IEnumerable<string> headerValues)
        {
            var linkHeader = new LinkHeader();
            foreach (Match match in Regex.Matches(string.Join(",", headerValues), @"<(?<url>[^>]*)>\s*;\s*rel=""?(?<rel>[^"",;]*)""?"))
            {
                // The comparison ignores case, and when several next links appear the last one
                // wins.
                if (match.Groups["rel"].Value.Equals("next", StringComparison.OrdinalIgnoreCase))
                {
                    linkHeader.NextLink = match.Groups["url"].Value;
                }
            }
            return linkHeader;
        }
    }
}
