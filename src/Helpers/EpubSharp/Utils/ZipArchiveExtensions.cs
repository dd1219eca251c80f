using System;
using System.IO.Compression;
using System.Linq;
namespace Alessandria.Helpers.EpubSharp.Utils
{
    public static class ZipArchiveExtensions
    {
        /// <summary>
        /// Looks an entry up by its exact name first, then with '/' separators, no leading '/',
        /// no "." or ".." segments and URL escapes decoded, and last ignoring case. Returns null
        /// when nothing matches.
        /// </summary>
        public static ZipArchiveEntry TryGetEntryImproved(this ZipArchive archive, string entry)
        {
            if (archive == null)
            {
                throw new ArgumentNullException("archive");
            }
            if (string.IsNullOrEmpty(entry))
            {
                return null;
            }

            var found = archive.GetEntry(entry);
            if (found != null)
            {
                return found;
            }

            var normalized = EpubPath.Normalize(entry);
            var unescaped = EpubPath.Normalize(EpubPath.Unescape(entry));
            foreach (var comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                found = archive.Entries.FirstOrDefault(o => string.Equals(EpubPath.Normalize(o.FullName), normalized, comparison))
                    ?? archive.Entries.FirstOrDefault(o => string.Equals(EpubPath.Normalize(o.FullName), unescaped, comparison));
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
