/*
 * Opens an EPUB as a read-only zip archive from a file path, a byte array or a stream supplied by
 * the caller. Entry names are decoded with the shared default encoding, and FindEntry looks up
 * entries through TryGetEntryImproved.
 */
using Alessandria.Helpers.EpubSharp.Utils;
using System;
using System.IO;
using System.IO.Compression;
using Alessandria.Helpers.EpubSharp;
using Alessandria.Helpers.EpubSharp.Format;
namespace Alessandria.Helpers.EpubSharp
{
    public class EpubArchive
    {
        private readonly ZipArchive archive;

        public EpubArchive(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Specified epub file not found.", filePath);
            }
            // leaveOpen is false, so the file stream belongs to the archive and closes when the
            // archive is disposed.
            archive = Open(File.Open(filePath, FileMode.Open, FileAccess.Read), false);
        }

        public EpubArchive(byte[] epubData)
        {
            // The MemoryStream uses Open's default leaveOpen of false; a null array makes the
            // MemoryStream constructor throw.
            archive = Open(new MemoryStream(epubData));
        }

        public EpubArchive(Stream stream, bool leaveOpen)
        {
            archive = Open(stream, leaveOpen);
        }

        private ZipArchive Open(Stream stream, bool leaveOpen = false)
        {
            return new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen, Constants.DefaultEncoding);
        }

        public ZipArchiveEntry FindEntry(string path)
        {
            // Empty and whitespace-only paths are also rejected with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException("path");
            }

            return archive.TryGetEntryImproved(path);
        }
    }
}
