/*
 * Converts SRT subtitle text to WebVTT. It writes the WEBVTT header and a blank line, drops lines
 * that are only digits, and swaps commas for dots on timing lines; all other lines are copied
 * unchanged. Example: "00:00:01,500 --> 00:00:03,000" becomes "00:00:01.500 --> 00:00:03.000".
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Alessandria.Helpers
{
    internal class SubtitlesHelper
    {
        internal static string SrtToWebVTT(string SrtContent)
        {
            StringBuilder sb = new StringBuilder();
            using (StringReader sr = new StringReader(SrtContent))
            {
                using (StringWriter sw = new StringWriter(sb))
                {
                    var lineNumPattern = new Regex("^\\d+$");
                    var timePattern = new Regex("(\\d\\d:\\d\\d:\\d\\d,\\d\\d\\d) --> (\\d\\d:\\d\\d:\\d\\d,\\d\\d\\d)");
                    sw.WriteLine("WEBVTT");
                    sw.WriteLine("");
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // This drops cue numbers, and also any subtitle text line that is digits
                        // only.
                        if (lineNumPattern.IsMatch(line)) continue;
                        var timeMatch = timePattern.Match(line);
                        if (timeMatch.Success)
                        {
                            // The replacement covers the whole line, so a comma after the timings
                            // on that line also becomes a dot.
                            line = line.Replace(',', '.');
                        }
                        sw.WriteLine(line);
                    }
                }
            }
            return sb.ToString();
        }
    }
}
