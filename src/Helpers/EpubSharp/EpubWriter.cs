using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Alessandria.Helpers.EpubSharp.Format;
using Alessandria.Helpers.EpubSharp.Utils;
namespace Alessandria.Helpers.EpubSharp
{
    /// <summary>
    /// Edits the OPF metadata of a book read by EpubReader and saves the EPUB again. Every other
    /// entry of the archive is copied unchanged.
    /// </summary>
    public class EpubWriter
    {
        private static readonly XNamespace Dc = Constants.DcNamespace;
        private static readonly XNamespace Opf = Constants.OpfNamespace;

        private readonly EpubBook book;
        private readonly XDocument opf;
        private readonly XElement metadata;
        private readonly XNamespace packageNamespace;
        private readonly bool epub3;

        /// <summary>
        /// Works on a copy of the book's OPF: the book itself is not changed.
        /// </summary>
        public EpubWriter(EpubBook book)
        {
            if (book == null)
            {
                throw new ArgumentNullException("book");
            }
            if (book.OpfXml == null || book.ArchiveData == null || book.OpfPath == null)
            {
                throw new ArgumentException("The book was not read by EpubReader.", "book");
            }

            this.book = book;
            opf = new XDocument(book.OpfXml);
            packageNamespace = opf.Root.Name.Namespace;
            epub3 = book.Version == EpubVersion.Epub3;
            metadata = EpubOpf.GetMetadata(opf);
            if (metadata == null)
            {
                metadata = new XElement(packageNamespace + "metadata");
                opf.Root.AddFirst(metadata);
            }
        }

        /// <summary>
        /// Removes all metadata except what keeps the file a valid EPUB with its cover: the
        /// dc:identifier that package@unique-identifier names, dc:language, meta name="cover",
        /// meta property="dcterms:modified", and the refinements of those.
        /// </summary>
        public void ClearMetadata()
        {
            var uniqueIdentifier = EpubOpf.GetUniqueIdentifier(opf, metadata);
            var kept = EpubOpf.GetItems(metadata)
                .Where(o => o == uniqueIdentifier
                    || o.IsDc("language")
                    || (EpubOpf.IsMeta(o) && !EpubOpf.IsRefinement(o) && (o.AttributeValue("name") == "cover" || o.AttributeValue("property") == "dcterms:modified")))
                .ToList();
            kept.AddRange(kept.SelectMany(o => EpubOpf.GetRefinements(metadata, o)).ToList());

            foreach (var item in EpubOpf.GetItems(metadata).Where(o => !kept.Contains(o)).ToList())
            {
                item.Remove();
            }
            metadata.DescendantNodes().OfType<XComment>().Remove();
        }

        /// <summary>
        /// Replaces every dc:title. A null or blank title changes nothing.
        /// </summary>
        public void SetTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return;
            }

            RemoveWithRefinements(EpubOpf.GetDc(metadata, "title"));
            AddDc(new XElement(Dc + "title", title.Trim()));
        }

        /// <summary>
        /// Adds a dc:creator with the author role, after the existing ones.
        /// </summary>
        public void AddAuthor(string authorName)
        {
            if (string.IsNullOrWhiteSpace(authorName))
            {
                return;
            }

            var creator = new XElement(Dc + "creator", authorName.Trim());
            if (epub3)
            {
                var id = NewId("creator");
                creator.SetAttributeValue("id", id);
                AddDc(creator);
                AddMeta(Refinement(id, "role", "aut", "marc:relators"));
            }
            else
            {
                creator.Add(OpfAttribute("role", "aut"));
                AddDc(creator);
            }
        }

        /// <summary>
        /// Replaces every dc:date with the publication date given ("2001", "2001-05-17").
        /// </summary>
        public void SetPublished(string date)
        {
            if (string.IsNullOrWhiteSpace(date))
            {
                return;
            }

            RemoveWithRefinements(EpubOpf.GetDc(metadata, "date"));
            var element = new XElement(Dc + "date", date.Trim());
            if (!epub3)
            {
                element.Add(OpfAttribute("event", "publication"));
            }
            AddDc(element);
        }

        /// <summary>
        /// Writes meta calibre:series.
        /// </summary>
        public void SetSeriesName(string seriesName)
        {
            if (string.IsNullOrWhiteSpace(seriesName))
            {
                return;
            }

            var name = seriesName.Trim();
            RemoveWithRefinements(EpubOpf.GetMetas(metadata, Constants.CalibreSeries));
            AddMeta(NamedMeta(Constants.CalibreSeries, name));
        }

        /// <summary>
        /// Writes meta calibre:series_index with the invariant culture.
        /// </summary>
        public void SetSeriesOrder(decimal seriesOrder)
        {
            var value = seriesOrder.ToString(CultureInfo.InvariantCulture);
            RemoveWithRefinements(EpubOpf.GetMetas(metadata, Constants.CalibreSeriesIndex));
            AddMeta(NamedMeta(Constants.CalibreSeriesIndex, value));
        }

        /// <summary>
        /// Replaces the ISBN identifiers, except the package's unique identifier, with this one:
        /// opf:scheme="ISBN" for EPUB 2, a "urn:isbn:" value for EPUB 3. Nothing is added when
        /// the unique identifier already holds the same ISBN.
        /// </summary>
        public void SetIsbn13(string isbn)
        {
            var value = EpubOpf.CleanIsbn(isbn);
            if (value == null)
            {
                return;
            }

            var uniqueIdentifier = EpubOpf.GetUniqueIdentifier(opf, metadata);
            RemoveWithRefinements(EpubOpf.GetDc(metadata, "identifier").Where(o => o != uniqueIdentifier && EpubOpf.IsIsbn(o)));
            if (uniqueIdentifier != null && EpubOpf.IsIsbn(uniqueIdentifier) && EpubOpf.CleanIsbn(uniqueIdentifier.Value) == value)
            {
                return;
            }

            var identifier = new XElement(Dc + "identifier", new XAttribute("id", NewId(Constants.IsbnIdentifierId)));
            if (epub3)
            {
                identifier.Add("urn:isbn:" + value);
            }
            else
            {
                identifier.Add(OpfAttribute("scheme", "ISBN"));
                identifier.Add(value);
            }
            AddDc(identifier);
        }

        /// <summary>
        /// Saves the EPUB to filePath, which may be the file the book was read from. mimetype is
        /// the first entry, stored uncompressed; the OPF is replaced; every other entry is copied.
        /// </summary>
        public void Write(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }

            var opfBytes = EpubXml.Save(opf);
            using (var source = new ZipArchive(new MemoryStream(book.ArchiveData, false), ZipArchiveMode.Read, false, Constants.DefaultEncoding))
            using (var output = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite))
            using (var target = new ZipArchive(output, ZipArchiveMode.Create, false, Constants.DefaultEncoding))
            {
                var mimetype = source.TryGetEntryImproved(Constants.MimetypePath);
                AddEntry(target, Constants.MimetypePath, Constants.DefaultEncoding.GetBytes(Constants.EpubMimetype), CompressionLevel.NoCompression, mimetype?.LastWriteTime);

                foreach (var entry in source.Entries)
                {
                    if (entry == mimetype)
                    {
                        continue;
                    }
                    if (entry.FullName == book.OpfPath)
                    {
                        AddEntry(target, entry.FullName, opfBytes, CompressionLevel.Optimal, entry.LastWriteTime);
                    }
                    else if (entry.FullName.EndsWith("/") && entry.Length == 0)
                    {
                        target.CreateEntry(entry.FullName).LastWriteTime = entry.LastWriteTime;
                    }
                    else
                    {
                        using (var input = entry.Open())
                        {
                            var copy = target.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                            copy.LastWriteTime = entry.LastWriteTime;
                            using (var stream = copy.Open())
                            {
                                input.CopyTo(stream);
                            }
                        }
                    }
                }
            }
        }

        private static void AddEntry(ZipArchive archive, string name, byte[] content, CompressionLevel compressionLevel, DateTimeOffset? lastWriteTime)
        {
            var entry = archive.CreateEntry(name, compressionLevel);
            if (lastWriteTime.HasValue)
            {
                entry.LastWriteTime = lastWriteTime.Value;
            }
            using (var stream = entry.Open())
            {
                stream.Write(content, 0, content.Length);
            }
        }

        private void RemoveWithRefinements(IEnumerable<XElement> elements)
        {
            foreach (var element in elements.ToList())
            {
                EpubOpf.GetRefinements(metadata, element).ToList().ForEach(o => o.Remove());
                element.Remove();
            }
        }

        /// <summary>
        /// Dublin Core elements go after the last existing one, or first.
        /// </summary>
        private void AddDc(XElement element)
        {
            EnsurePrefix("dc", Dc);
            var last = metadata.Elements().LastOrDefault(o => o.Name.Namespace == Dc);
            if (last != null)
            {
                last.AddAfterSelf(element);
            }
            else
            {
                metadata.AddFirst(element);
            }
        }

        /// <summary>
        /// meta elements go last.
        /// </summary>
        private void AddMeta(XElement element)
        {
            metadata.Add(element);
        }

        private XElement NamedMeta(string name, string content)
        {
            return new XElement(packageNamespace + "meta", new XAttribute("name", name), new XAttribute("content", content));
        }

        private XElement Refinement(string id, string property, string value, string scheme)
        {
            var meta = new XElement(packageNamespace + "meta", new XAttribute("refines", "#" + id), new XAttribute("property", property));
            if (scheme != null)
            {
                meta.SetAttributeValue("scheme", scheme);
            }
            meta.Add(value);
            return meta;
        }

        private XAttribute OpfAttribute(string name, string value)
        {
            EnsurePrefix("opf", Opf);
            return new XAttribute(Opf + name, value);
        }

        /// <summary>
        /// Declares the prefix on metadata when the namespace has none in scope, so the saved OPF
        /// reads dc:title and opf:role rather than generated prefixes.
        /// </summary>
        private void EnsurePrefix(string prefix, XNamespace ns)
        {
            if (metadata.GetPrefixOfNamespace(ns) == null && metadata.GetNamespaceOfPrefix(prefix) == null)
            {
                metadata.SetAttributeValue(XNamespace.Xmlns + prefix, ns.NamespaceName);
            }
        }

        private string NewId(string prefix)
        {
            var ids = EpubOpf.GetIds(opf);
            var id = prefix;
            for (var i = 1; ids.Contains(id); i++)
            {
                id = prefix + "-" + i.ToString(CultureInfo.InvariantCulture);
            }
            return id;
        }
    }
}
