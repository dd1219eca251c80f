using Microsoft.AspNetCore.StaticFiles;
using NLog;

namespace Alessandria.Helpers
{
    /// <summary>
    /// Content-type lookup and file-system checks.
    /// </summary>
    internal static class FileHelpers
    {
        static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private static readonly FileExtensionContentTypeProvider _fileExtensionContentTypeProvider;

        static FileHelpers()
        {
            if (_fileExtensionContentTypeProvider == null)
            {
                // Add content type mapping for MKV to a new provider whenever initializing FileExtensionContentTypeProvider.
                // MKV may contain h264 video codec format but is wrongly associated with video/x-msvideo http content-type,
                // that tells the browser to download the corresponding file instead of playing it through html5 video tag.
                // See FileExtensionContentTypeProvider.DefaultMappings for the full list.
                _fileExtensionContentTypeProvider = new FileExtensionContentTypeProvider();
                // Mappings.Add throws on an extension that is already mapped. That would fail the
                // type initializer, so every later FileHelpers call would throw.
                _fileExtensionContentTypeProvider.Mappings.Add(".mkv", "video/x-matroska");
                _fileExtensionContentTypeProvider.Mappings.Add(".epub", "application/epub+zip");
            }
        }

        internal static bool TryGetContentType(string fileName, out string contentType) =>
            _fileExtensionContentTypeProvider.TryGetContentType(fileName, out contentType!);

        /// <summary>
        /// Unknown extensions and names with no extension get defaultValue.
        /// </summary>
        internal static string GetContentTypeOrDefault(string fileName, string defaultValue = "application/octet-stream")
        {
            _fileExtensionContentTypeProvider.TryGetContentType(fileName, out var contentType);
            return string.IsNullOrEmpty(contentType) ? defaultValue : contentType;
        }

        /// <summary>
        /// True only if the file opens with the requested access right now. A missing file, a
        /// sharing lock or any other error gives false. The handle is closed at once.
        /// </summary>
        internal static bool CanOpen(string filePath, FileAccess access)
        {
            var result = false;
            try
            {
                using (var fs = System.IO.File.Open(filePath, FileMode.Open, access)) result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Retries every 100 ms until the file opens or timeout passes. Example: a 2-second timeout
        /// makes about 20 attempts.
        /// </summary>
        internal static bool WaitForFile(string filePath, TimeSpan timeout, FileAccess access)
        {
            var result = false;
            var dateExpireTo = DateTimeOffset.Now.Add(timeout);
            while (DateTimeOffset.Now <= dateExpireTo)
            {
                result = FileHelpers.CanOpen(filePath, access);
                if (result) break;
                Thread.Sleep(100);
            }
            return result;
        }

        /// <summary>
        /// With throwOnDriveNotPresent, a missing path root throws DriveNotFoundException instead
        /// of returning false, so an absent drive is told apart from an absent file.
        /// </summary>
        internal static bool FileExists(string filePath, bool throwOnDriveNotPresent = true)
        {
            if (throwOnDriveNotPresent && !DriveExists(filePath)) throw new DriveNotFoundException();
            return System.IO.File.Exists(filePath);
        }

        internal static bool DirectoryExists(string directoryPath, bool throwOnDriveNotPresent = true)
        {
            if (throwOnDriveNotPresent && !DriveExists(directoryPath)) throw new DriveNotFoundException();
            return Directory.Exists(directoryPath);
        }

        /// <summary>
        /// A relative path has an empty root, which Directory.Exists reports as false. Checks that
        /// throw on a missing drive then throw.
        /// </summary>
        internal static bool DriveExists(string fullPath) => Directory.Exists(Path.GetPathRoot(fullPath));

        /// <summary>
        /// Picks the largest unit the value reaches. Example: 1536 gives "1.5 KB", 0 gives
        /// "0 B", null gives "NA".
        /// </summary>
        internal static string FormatBytes(long? bytes)
        {
            if (!bytes.HasValue) return "NA";

            string[] Suffix = { "GB", "MB", "KB", "B" };
            long mod = (long)Math.Pow(1024, Suffix.Length - 1);
            for (var i = 0; i < Suffix.Length; i++)
            {
                if (bytes >= mod) return string.Format("{0:##.#} {1}", decimal.Divide(bytes.Value, mod), Suffix[i]);
                mod = mod / 1024;
            }
            return "0 B";
        }

        // Copy a directory to a destination folder.
        // copySubDirs to true and it will copy the subfolders too.
        internal static void CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            var dirs = dir.GetDirectories();

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // Because overwrite is false, an existing destination file throws IOException, and
                // files already copied stay in place.
                file.CopyTo(temppath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    CopyDirectory(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
    }
}
