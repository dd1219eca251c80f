/*
 * Parses an EPUB held in memory into an EpubBook. It opens the zip, finds the OPF through
 * META-INF/container.xml, and reads the manifest into ManifestItem records, whose files also fill
 * the book's Html and Images resources. Metadata, the cover and the contents table are then
 * derived from those records through the byId and byPath lookups built over them. The original
 * bytes, the OPF path and the parsed OPF stay on the book so EpubWriter can rewrite the archive
 * later. A malformed zip, an unparsable container or OPF, or a missing package element are
 * reported as EpubParseException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Alessandria.Helpers.EpubSharp.Format;
using Alessandria.Helpers.EpubSharp.Utils;
namespace Alessandria.Helpers.EpubSharp
{
    /// <summary>
    /// Reads EPUB 2 (OPF + NCX) and EPUB 3 (OPF + nav) files.
    /// </summary>
    public static class EpubReader
    {
        /// <summary>
        /// Takes four digits at the very start of a date, after optional whitespace: "2001-05-17"
        /// and "2001" both give 2001, while "May 2001" does not match.
        /// </summary>
        private static readonly Regex YearRegex = new Regex(@"^\s*([0-9]{4})", RegexOptions.Compiled);
        /// <summary>
        /// Matches a URI scheme prefix such as "http:" or "mailto:"; SetTarget uses it to ignore
        /// links that leave the book.
        /// </summary>
        private static readonly Regex UriSchemeRegex = new Regex(@"^[A-Za-z][A-Za-z0-9+.\-]*:", RegexOptions.Compiled);

        /// <summary>
        /// Reads the whole file into memory and closes it before parsing, so the caller may
        /// overwrite the same path afterwards (EpubWriter.Write does).
        /// </summary>
        public static EpubBook Read(string filePath)
        {
            return Read(File.ReadAllBytes(filePath));
        }

        internal static EpubBook Read(byte[] epubData)
        {
            EpubArchive archive;
            try
            {
                // An InvalidDataException from opening the archive is reported as
                // EpubParseException, keeping the underlying message.
                archive = new EpubArchive(epubData);
            }
            catch (InvalidDataException ex)
            {
                throw new EpubParseException("not a zip archive: " + ex.Message);
            }

            // ArchiveData keeps the array passed in, which EpubWriter later re-reads entry by
            // entry.
            var book = new EpubBook
            {
                ArchiveData = epubData
            };

            var containerEntry = archive.FindEntry(Constants.ContainerPath);
            // Without container.xml, Ocf stays unset and FindOpfEntry then throws, since it has no
            // other way to locate the OPF.
            if (containerEntry != null)
            {
                book.SpecialResources.Ocf = ReadTextFile(containerEntry, containerEntry.FullName, "application/xml");
            }

            var opfEntry = FindOpfEntry(archive, containerEntry);
            book.OpfPath = opfEntry.FullName;
            var opfBytes = ReadBytes(opfEntry);
            // The raw OPF bytes are stored as well as parsed, so SpecialResources.Opf holds
            // exactly what the archive contains.
            book.SpecialResources.Opf = new EpubTextFile
            {
                FileName = opfEntry.FullName,
                MimeType = Constants.OpfMediaType,
                Content = opfBytes
            };
            try
            {
                book.OpfXml = EpubXml.Load(opfBytes, true);
            }
            catch (XmlException ex)
            {
                throw new EpubParseException($"invalid OPF '{opfEntry.FullName}': {ex.Message}");
            }
            // Only the local name is checked, so a package element in any namespace, or in none,
            // is accepted.
            if (book.OpfXml.Root == null || book.OpfXml.Root.Name.LocalName != "package")
            {
                throw new EpubParseException($"'{opfEntry.FullName}' has no package element.");
            }

            var package = book.OpfXml.Root;
            // A version starting with "3" (for example "3.0") means EPUB 3; anything else,
            // including a missing attribute, counts as EPUB 2. This decides which contents table
            // is tried first.
            book.Version = (package.AttributeValue("version") ?? string.Empty).Trim().StartsWith("3") ? EpubVersion.Epub3 : EpubVersion.Epub2;
            var opfDirectory = EpubPath.GetDirectory(opfEntry.FullName);
            var metadata = EpubOpf.GetMetadata(book.OpfXml);

            var items = ReadManifest(archive, package, opfDirectory, book.Resources);
            // Lookups must be built from the manifest before cover and contents can be resolved,
            // since both search these items.
            var byId = new Dictionary<string, ManifestItem>(StringComparer.Ordinal);
            foreach (var item in items.Where(o => o.Id != null))
            {
                // TryAdd keeps the first item for a repeated id, so later duplicates never replace
                // it; items without an id are left out.
                byId.TryAdd(item.Id, item);
            }

            var spine = package.ElementByName("spine");

            book.Format.Opf.Metadata = ReadMetadata(book.OpfXml, metadata);
            // CoverImage is the content of the chosen manifest file, or null when FindCover finds
            // no image.
            book.CoverImage = FindCover(items, byId, metadata)?.File.Content;
            book.TableOfContents = ReadTableOfContents(book, items, byId, spine, opfDirectory);
            return book;
        }

        /// <summary>
        /// Prefers a rootfile whose media-type is the OPF type, else the first rootfile. It throws
        /// when there is no container, when full-path is blank, or when that path names no archive
        /// entry.
        /// </summary>
        private static ZipArchiveEntry FindOpfEntry(EpubArchive archive, ZipArchiveEntry containerEntry)
        {
            if (containerEntry != null)
            {
                XDocument container;
                try
                {
                    container = EpubXml.Load(ReadBytes(containerEntry), true);
                }
                catch (XmlException ex)
                {
                    throw new EpubParseException("invalid META-INF/container.xml: " + ex.Message);
                }
                var rootFiles = container.DescendantsByName("rootfile").ToList();
                var rootFile = rootFiles.FirstOrDefault(o => o.AttributeValue("media-type") == Constants.OpfMediaType)
                    ?? rootFiles.FirstOrDefault();
                var fullPath = rootFile.AttributeValue("full-path");
                if (!string.IsNullOrWhiteSpace(fullPath))
                {
                    var entry = archive.FindEntry(fullPath);
                    if (entry != null)
                    {
                        return entry;
                    }
                }
            }

            throw new EpubParseException("no OPF package document found.");
        }

        /// <summary>
        /// Builds one ManifestItem per manifest item present in the archive. Two items that resolve
        /// to the same entry are kept once, by ordinal entry name, so the first listing wins.
        /// </summary>
        private static List<ManifestItem> ReadManifest(EpubArchive archive, XElement package, string opfDirectory, EpubResources resources)
        {
            var items = new List<ManifestItem>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in package.ElementByName("manifest").ElementsByName("item"))
            {
                // The fragment is split off first, so an href like "ch1.xhtml#top" resolves to the
                // file itself.
                var href = EpubPath.SplitFragment(element.AttributeValue("href")).Path;
                var path = EpubPath.Combine(opfDirectory, href);
                if (string.IsNullOrWhiteSpace(href) || string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }
                var entry = archive.FindEntry(path);
                // Files the manifest lists but the archive lacks are skipped.
                if (entry == null || !seen.Add(entry.FullName))
                {
                    continue;
                }

                // Media type is trimmed and lower-cased, so the exact comparisons here, in
                // FindCover and in ReadTableOfContents also match values written with other
                // casing.
                var mediaType = (element.AttributeValue("media-type") ?? string.Empty).Trim().ToLowerInvariant();
                var fullPath = EpubPath.Normalize(entry.FullName);
                // FileName is relative to the OPF folder, while FullPath keeps the archive-wide
                // name used by the byPath lookup.
                var fileName = EpubPath.GetRelativePath(opfDirectory, fullPath);
                EpubFile file;
                // Only XHTML and HTML become text files in Html and only image types go to Images,
                // but other types (CSS, fonts, the NCX) still become ManifestItems for later
                // lookups.
                if (mediaType == "application/xhtml+xml" || mediaType == "text/html")
                {
                    file = ReadTextFile(entry, fileName, mediaType);
                    resources.Html.Add((EpubTextFile)file);
                }
                else
                {
                    var byteFile = new EpubByteFile
                    {
                        FileName = fileName,
                        MimeType = mediaType,
                        Content = ReadBytes(entry)
                    };
                    file = byteFile;
                    if (mediaType.StartsWith("image/"))
                    {
                        resources.Images.Add(byteFile);
                    }
                }

                items.Add(new ManifestItem
                {
                    Id = element.AttributeValue("id"),
                    Href = href,
                    MediaType = mediaType,
                    Properties = (element.AttributeValue("properties") ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries),
                    FullPath = fullPath,
                    File = file
                });
            }
            return items;
        }

        private static OpfMetadata ReadMetadata(XDocument opf, XElement metadata)
        {
            // With no metadata element, every field keeps its default.
            var result = new OpfMetadata();
            if (metadata == null)
            {
                return result;
            }

            // The first dc:title whose cleaned text is not null wins.
            result.Title = EpubOpf.GetDc(metadata, "title").Select(o => EpubXml.CleanText(o.Value)).FirstOrDefault(o => o != null);

            // A creator's role comes from its role attribute, else from a refinement of that
            // element; creators with no usable name are dropped.
            var creators = EpubOpf.GetDc(metadata, "creator")
                .Select(o => new
                {
                    Name = EpubXml.CleanText(o.Value),
                    Role = (o.AttributeValue("role") ?? EpubOpf.GetRefinementValue(metadata, o, "role"))?.Trim()
                })
                .Where(o => o.Name != null)
                .ToList();
            // Prefers the first creator with no role or role "aut", else the first creator of any
            // role. Example: an illustrator "ill" listed before an author without a role yields
            // the author.
            result.FirstAuthor = (creators.FirstOrDefault(o => string.IsNullOrEmpty(o.Role) || o.Role == "aut") ?? creators.FirstOrDefault())?.Name;

            // Description is trimmed but not cleaned, so inner whitespace stays as written; blank
            // descriptions are skipped.
            var description = EpubOpf.GetDc(metadata, "description").Select(o => o.Value.Trim()).FirstOrDefault(o => o.Length > 0);
            result.Description = description;

            var uniqueIdentifier = EpubOpf.GetUniqueIdentifier(opf, metadata);
            // ISBNs are ordered so the package's unique identifier comes last. OrderBy is stable,
            // so other ISBNs keep document order and the unique identifier is used only when it is
            // the sole valid ISBN.
            var isbns = EpubOpf.GetDc(metadata, "identifier")
                .Where(o => EpubOpf.IsIsbn(o) && EpubOpf.CleanIsbn(o.Value) != null)
                .OrderBy(o => o == uniqueIdentifier ? 1 : 0)
                .ToList();
            result.ISBN = EpubOpf.CleanIsbn(isbns.FirstOrDefault()?.Value);

            result.SeriesName = EpubOpf.GetMetaValue(EpubOpf.GetMetas(metadata, Constants.CalibreSeries).FirstOrDefault());
            var order = EpubOpf.GetMetaValue(EpubOpf.GetMetas(metadata, Constants.CalibreSeriesIndex).FirstOrDefault());
            // The index is parsed as a decimal with the invariant culture, so "2.5" gives 2.5 in
            // any locale; an unparsable value leaves SeriesOrder unset.
            if (order != null && decimal.TryParse(order, NumberStyles.Float, CultureInfo.InvariantCulture, out var seriesOrder))
            {
                result.SeriesOrder = seriesOrder;
            }

            // EPUB 2 may list several dates told apart by opf:event; the publication one wins.
            var dates = EpubOpf.GetDc(metadata, "date").ToList();
            // Without a publication event, a date with no event comes next, then simply the first
            // date.
            var date = dates.FirstOrDefault(o => string.Equals(o.AttributeValue("event"), "publication", StringComparison.OrdinalIgnoreCase))
                ?? dates.FirstOrDefault(o => string.IsNullOrEmpty(o.AttributeValue("event")))
                ?? dates.FirstOrDefault();
            var yearMatch = date == null ? null : YearRegex.Match(date.Value);
            // Calibre writes 0101-01-01 for an unknown date.
            if (yearMatch != null && yearMatch.Success && yearMatch.Groups[1].Value != "0101" && yearMatch.Groups[1].Value != "0000")
            {
                // Parsing cannot fail here because the regex captured exactly four ASCII digits.
                result.Year = int.Parse(yearMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            }

            return result;
        }

        /// <summary>
        /// EPUB 3 cover-image property, then the EPUB 2 meta name="cover" (an item id, or
        /// sometimes an href), then an image whose id or name says "cover".
        /// </summary>
        private static ManifestItem FindCover(List<ManifestItem> items, Dictionary<string, ManifestItem> byId, XElement metadata)
        {
            // Only image/ items are candidates. A cover meta that names an XHTML cover page by id
            // is therefore rejected and retried by href.
            var images = items.Where(o => o.MediaType.StartsWith("image/")).ToList();
            var cover = images.FirstOrDefault(o => o.Properties.Contains("cover-image"));
            if (cover != null)
            {
                return cover;
            }

            var coverMeta = EpubOpf.GetMetaValue(EpubOpf.GetMetas(metadata, "cover").FirstOrDefault());
            if (coverMeta != null)
            {
                // The meta value is first taken as an item id. When that misses or names a
                // non-image, it is matched against each image's href, or, unescaped and
                // normalized, against its OPF-relative FileName.
                cover = byId.GetValueOrDefault(coverMeta);
                if (cover == null || !cover.MediaType.StartsWith("image/"))
                {
                    cover = images.FirstOrDefault(o => o.Href == coverMeta || o.File.FileName == EpubPath.Normalize(EpubPath.Unescape(coverMeta)));
                }
                if (cover != null && cover.MediaType.StartsWith("image/"))
                {
                    return cover;
                }
            }

            // Last resort: an id containing "cover" in any case, then the file name. For example,
            // "images/Cover.jpg" matches even with the id "img1".
            return images.FirstOrDefault(o => (o.Id ?? string.Empty).Contains("cover", StringComparison.OrdinalIgnoreCase))
                ?? images.FirstOrDefault(o => Path.GetFileName(o.FullPath).Contains("cover", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// EPUB 3 reads the nav document first, EPUB 2 the NCX first; the other one is the
        /// fallback. When neither gives an entry, the contents table is empty.
        /// </summary>
        private static List<EpubChapter> ReadTableOfContents(EpubBook book, List<ManifestItem> items, Dictionary<string, ManifestItem> byId, XElement spine, string opfDirectory)
        {
            // byPath ignores case, unlike byId, so a link whose case differs from the entry name
            // still maps to the manifest file; the first item per path wins.
            var byPath = new Dictionary<string, ManifestItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                byPath.TryAdd(item.FullPath, item);
            }

            var nav = items.FirstOrDefault(o => o.Properties.Contains("nav"));
            // The spine's toc attribute names the NCX by id. If it is missing, unknown or not of
            // the NCX type, the first NCX item in the manifest is used.
            var ncx = byId.GetValueOrDefault(spine.AttributeValue("toc") ?? string.Empty);
            if (ncx == null || ncx.MediaType != Constants.NcxMediaType)
            {
                ncx = items.FirstOrDefault(o => o.MediaType == Constants.NcxMediaType);
            }

            // The readers are deferred, so the fallback document is parsed only when the preferred
            // one yields nothing.
            var readers = new List<Func<List<EpubChapter>>>
            {
                () => nav == null ? null : ReadNav(nav, byPath, opfDirectory),
                () => ncx == null ? null : ReadNcx(ncx, byPath, opfDirectory)
            };
            if (book.Version == EpubVersion.Epub2)
            {
                readers.Reverse();
            }
            foreach (var reader in readers)
            {
                var chapters = reader();
                // An empty result counts as a miss, so a nav with an empty list falls through to
                // the NCX.
                if (chapters != null && chapters.Count > 0)
                {
                    return chapters;
                }
            }

            return new List<EpubChapter>();
        }

        private static List<EpubChapter> ReadNav(ManifestItem nav, Dictionary<string, ManifestItem> byPath, string opfDirectory)
        {
            var document = EpubXml.Load(nav.File.Content, false);
            var navs = document.DescendantsByName("nav").ToList();
            // Prefers the nav whose type attribute lists the token "toc", else the first nav.
            var tocNav = navs.FirstOrDefault(o => (o.AttributeValue("type") ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Contains("toc"))
                ?? navs.FirstOrDefault();
            // The first ol anywhere below the chosen nav is taken, not only a direct child.
            var list = tocNav.DescendantsByName("ol").FirstOrDefault();
            return ReadNavList(list, nav, byPath, opfDirectory);
        }

        private static List<EpubChapter> ReadNavList(XElement list, ManifestItem nav, Dictionary<string, ManifestItem> byPath, string opfDirectory)
        {
            var chapters = new List<EpubChapter>();
            foreach (var listItem in list.ElementsByName("li"))
            {
                // The label is the first direct a or span child. Only an a supplies a link, so a
                // span heading relies on AddChapter to borrow a child's target.
                var label = listItem.Elements().FirstOrDefault(o => o.Name.LocalName == "a" || o.Name.LocalName == "span");
                var chapter = new EpubChapter
                {
                    Title = EpubXml.CleanText(label?.Value)
                };
                SetTarget(chapter, label?.Name.LocalName == "a" ? label.AttributeValue("href") : null, nav, byPath, opfDirectory);
                // Recurses into this li's nested ol to build the sub-chapters before the entry
                // itself is added.
                chapter.SubChapters = ReadNavList(listItem.ElementByName("ol"), nav, byPath, opfDirectory);
                AddChapter(chapters, chapter);
            }
            return chapters;
        }

        private static List<EpubChapter> ReadNcx(ManifestItem ncx, Dictionary<string, ManifestItem> byPath, string opfDirectory)
        {
            var document = EpubXml.Load(ncx.File.Content, false);
            var navMap = document.DescendantsByName("navMap").FirstOrDefault();
            return ReadNavPoints(navMap, ncx, byPath, opfDirectory);
        }

        private static List<EpubChapter> ReadNavPoints(XElement parent, ManifestItem ncx, Dictionary<string, ManifestItem> byPath, string opfDirectory)
        {
            var chapters = new List<EpubChapter>();
            // Each level reads only direct navPoint children; recursing on the navPoint collects
            // its nested points.
            foreach (var navPoint in parent.ElementsByName("navPoint"))
            {
                var chapter = new EpubChapter
                {
                    Title = EpubXml.CleanText(navPoint.ElementByName("navLabel").ElementByName("text")?.Value)
                };
                SetTarget(chapter, navPoint.ElementByName("content").AttributeValue("src"), ncx, byPath, opfDirectory);
                chapter.SubChapters = ReadNavPoints(navPoint, ncx, byPath, opfDirectory);
                AddChapter(chapters, chapter);
            }
            return chapters;
        }

        /// <summary>
        /// Resolves an href of a navigation document into the FileName of the target (the same
        /// string EpubFile.FileName holds) and its anchor.
        /// </summary>
        private static void SetTarget(EpubChapter chapter, string href, ManifestItem source, Dictionary<string, ManifestItem> byPath, string opfDirectory)
        {
            if (string.IsNullOrWhiteSpace(href))
            {
                return;
            }
            // The fragment becomes the Anchor; the remaining path locates the file.
            var (path, anchor) = EpubPath.SplitFragment(href.Trim());
            if (UriSchemeRegex.IsMatch(path))
            {
                // An absolute URL (http:, mailto:) points outside the book.
                return;
            }
            // An href that is only a fragment ("#sec3") points into the navigation document
            // itself. Other paths are resolved against the source document's own folder, since nav
            // and NCX links are relative to their file, not to the OPF.
            var fullPath = path.Length == 0 ? source.FullPath : EpubPath.Combine(EpubPath.GetDirectory(source.FullPath), path);
            // A manifest file supplies its FileName; a target outside the manifest still gets an
            // OPF-relative name derived from its path.
            chapter.FileName = byPath.TryGetValue(fullPath, out var item) ? item.File.FileName : EpubPath.GetRelativePath(opfDirectory, fullPath);
            chapter.Anchor = anchor;
        }

        /// <summary>
        /// A heading without its own link (a nav span, an NCX point without content) starts
        /// where its first linked child starts. Entries with neither a link nor children are
        /// dropped.
        /// </summary>
        private static void AddChapter(List<EpubChapter> chapters, EpubChapter chapter)
        {
            if (chapter.FileName == null)
            {
                // Sub-chapters have already passed AddChapter, so each has a FileName and the
                // first child is taken. A chain of unlinked headings thus ends at the first link
                // below it.
                var first = chapter.SubChapters.FirstOrDefault(o => o.FileName != null);
                if (first == null)
                {
                    return;
                }
                chapter.FileName = first.FileName;
                chapter.Anchor = first.Anchor;
            }
            chapters.Add(chapter);
        }

        private static EpubTextFile ReadTextFile(ZipArchiveEntry entry, string fileName, string mediaType)
        {
            return new EpubTextFile
            {
                FileName = fileName,
                MimeType = mediaType,
                Content = ReadBytes(entry)
            };
        }

        private static byte[] ReadBytes(ZipArchiveEntry entry)
        {
            try
            {
                // The whole entry is copied into memory. An InvalidDataException from a corrupt
                // entry is reported as EpubParseException naming that entry.
                using (var stream = entry.Open())
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
            catch (InvalidDataException ex)
            {
                throw new EpubParseException($"cannot read '{entry.FullName}': {ex.Message}");
            }
        }

        /// <summary>
        /// One manifest item shared by the cover and contents lookups. Href is the href without its
        /// fragment, and File is the same object placed in the book's resources.
        /// </summary>
        private class ManifestItem
        {
            public string Id;
            public string Href;
            public string MediaType;
            public string[] Properties;
            /// <summary>
            /// Entry name in the archive, normalized.
            /// </summary>
            public string FullPath;
            public EpubFile File;
        }
    }
}
