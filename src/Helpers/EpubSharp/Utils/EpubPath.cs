using System;
using System.Collections.Generic;
using System.Linq;
namespace Alessandria.Helpers.EpubSharp.Utils
{
    /// <summary>
    /// Path arithmetic for zip entry names: always '/' separated, never rooted.
    /// </summary>
    internal static class EpubPath
    {
        /// <summary>
        /// Turns backslashes into '/', drops leading '/', "." segments and empty segments, and
        /// resolves ".." segments. A ".." above the root is dropped.
        /// </summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            var segments = new List<string>();
            foreach (var segment in path.Replace('\\', '/').Split('/'))
            {
                if (segment.Length == 0 || segment == ".")
                {
                    continue;
                }
                if (segment == "..")
                {
                    if (segments.Count > 0)
                    {
                        segments.RemoveAt(segments.Count - 1);
                    }
                    continue;
                }
                segments.Add(segment);
            }
            return string.Join("/", segments);
        }

        /// <summary>
        /// Folder of an entry, with a trailing '/', or empty for the archive root.
        /// </summary>
        public static string GetDirectory(string path)
        {
            var normalized = Normalize(path);
            var index = normalized.LastIndexOf('/');
            return index < 0 ? string.Empty : normalized.Substring(0, index + 1);
        }

        /// <summary>
        /// Resolves an href (URL-encoded, without fragment) against a folder of the archive.
        /// </summary>
        public static string Combine(string directory, string href)
        {
            return Normalize((directory ?? string.Empty) + Unescape(href));
        }

        /// <summary>
        /// Path of an entry as seen from a folder: "Text/a.xhtml" from "OEBPS/", or
        /// "../Images/b.jpg" when the entry lies outside that folder.
        /// </summary>
        public static string GetRelativePath(string directory, string path)
        {
            var from = Normalize(directory).Split('/', StringSplitOptions.RemoveEmptyEntries);
            var to = Normalize(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
            var common = 0;
            while (common < from.Length && common < to.Length - 1 && from[common] == to[common])
            {
                common++;
            }
            return string.Join("/", Enumerable.Repeat("..", from.Length - common).Concat(to.Skip(common)));
        }

        /// <summary>
        /// Splits "file.xhtml#anchor" into its path and its unescaped anchor (null when absent).
        /// </summary>
        public static (string Path, string Anchor) SplitFragment(string href)
        {
            if (href == null)
            {
                return (null, null);
            }
            var index = href.IndexOf('#');
            if (index < 0)
            {
                return (href, null);
            }
            var anchor = Unescape(href.Substring(index + 1));
            return (href.Substring(0, index), anchor.Length == 0 ? null : anchor);
        }

        public static string Unescape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            try
            {
                return Uri.UnescapeDataString(value);
            }
            catch (UriFormatException)
            {
                return value;
            }
        }
    }
}
