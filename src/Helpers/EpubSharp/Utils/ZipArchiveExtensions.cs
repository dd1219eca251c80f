using System;
using System.IO.Compression;
using System.Linq;
namespace Alessandria.Helpers.EpubSharp.Utils
{
    public static class ZipArchiveExtensions
    {
        /// <summary>
        /// Looks an entry up by its exact name first, then with '/' separators, no leading '/'
        /// and no "." or ".." segments. Returns null when nothing matches.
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
            return archive.Entries.FirstOrDefault(o => EpubPath.Normalize(o.FullName) == normalized);
        }
    }
}
