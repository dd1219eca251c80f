using System.Text;
using System.Text.RegularExpressions;
using Alessandria.Services.Libraries;

namespace Alessandria.Helpers
{
    /// <summary>
    /// String helpers, usable both as extensions and as static calls.
    /// </summary>
    public static class StringHelper
    {
        private static readonly char[] _invalidFileNameChars = Path.GetInvalidFileNameChars().Union(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToArray();

        /// <summary>
        /// Splits on any of the separators, trimming the parts and dropping the empty ones.
        /// </summary>
        public static IEnumerable<string> CleanSplit(this string value, params string[] separators)
        {
            return (value ?? string.Empty).Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// Keeps letters and digits only.
        /// </summary>
        public static string KeepWDOnly(this string value)
        {
            return Regex.Replace(value ?? string.Empty, @"[^\p{L}\p{Nd}]", string.Empty);
        }

        /// <summary>
        /// Removes the characters that a file name can't hold on any system.
        /// </summary>
        public static string FileNameSafe(this string value)
        {
            return string.Concat((value ?? string.Empty).Where(o => !_invalidFileNameChars.Contains(o))).Trim();
        }

        public static string ReplaceMany(this string value, string replacement, string[] values)
        {
            foreach (var item in values.Where(o => !string.IsNullOrEmpty(o)))
            {
                value = value.Replace(item, replacement);
            }
            return value;
        }

        public static string Remove(this string value, params string[] values)
        {
            return value.ReplaceMany(string.Empty, values);
        }

        /// <summary>
        /// Lower-case letters and digits joined by dashes.
        /// </summary>
        public static string Slug(this string value)
        {
            var normalized = (value ?? string.Empty).Normalize(NormalizationForm.FormD);
            var plain = string.Concat(normalized.Where(o => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(o) != System.Globalization.UnicodeCategory.NonSpacingMark));
            return Regex.Replace(plain.ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        }

        /// <summary>
        /// Trims every line of a multi-line template and joins them.
        /// </summary>
        public static string Linearize(this string value)
        {
            return string.Concat((value ?? string.Empty).Split('\n').Select(o => o.Trim()));
        }

        /// <summary>
        /// URL-safe Base64 of the UTF-8 bytes, so that it fits in a path segment.
        /// </summary>
        public static string Base64Encode(this string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string Base64Decode(this string value)
        {
            var base64 = value.Replace('-', '+').Replace('_', '/');
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
        }

        public static bool IsEmail(this string value)
        {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static bool IsVideo(this string filePath)
        {
            return BaseLibrary.IsVideo(filePath);
        }
    }
}
