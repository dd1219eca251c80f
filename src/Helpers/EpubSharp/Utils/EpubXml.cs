/*
 * Reads and writes XML through in-memory byte arrays and adds extension lookups that match
 * elements and attributes by local name only, so prefixed, default-namespace and unqualified
 * documents are read the same way. Load and Save are separate from the lookups and share no state.
 * Save writes UTF-8 without a byte-order mark, indented, with an XML declaration. Only IsDc also
 * checks the namespace, against Constants.DcNamespace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
namespace Alessandria.Helpers.EpubSharp.Utils
{
    /// <summary>
    /// Tolerant XML loading and namespace-agnostic lookups for OPF, NCX and nav documents.
    /// </summary>
    internal static class EpubXml
    {
        /// <summary>
        /// Matches any run of whitespace, including tabs and newlines, so CleanText can replace
        /// each run with a single space.
        /// </summary>
        private static readonly Regex WhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// DTDs are ignored and never fetched.
        /// </summary>
        public static XDocument Load(byte[] data, bool ignoreWhitespace)
        {
            // Ignoring rather than prohibiting the DTD lets files with a DOCTYPE still load, and
            // the null resolver means no external DTD or entity is fetched.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreWhitespace = ignoreWhitespace,
                IgnoreComments = false
            };
            // The stream only reads the caller's array, and XDocument.Load consumes the whole
            // reader before it is disposed; malformed XML throws XmlException to the caller.
            using (var stream = new MemoryStream(data, false))
            using (var reader = XmlReader.Create(stream, settings))
            {
                return XDocument.Load(reader);
            }
        }

        public static byte[] Save(XDocument document)
        {
            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                OmitXmlDeclaration = false
            };
            using (var stream = new MemoryStream())
            {
                // The writer must be disposed, and so flushed, before ToArray runs, or the end of
                // the document would be missing from the bytes.
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    document.Save(writer);
                }
                return stream.ToArray();
            }
        }

        public static IEnumerable<XElement> ElementsByName(this XContainer container, string localName)
        {
            if (container == null)
            {
                return Enumerable.Empty<XElement>();
            }
            return container.Elements().Where(o => o.Name.LocalName == localName);
        }

        /// <summary>
        /// Gives null both for a null container and for no match, because ElementsByName then
        /// yields nothing.
        /// </summary>
        public static XElement ElementByName(this XContainer container, string localName)
        {
            return container.ElementsByName(localName).FirstOrDefault();
        }

        /// <summary>
        /// Searches the whole subtree, in document order.
        /// </summary>
        public static IEnumerable<XElement> DescendantsByName(this XContainer container, string localName)
        {
            if (container == null)
            {
                return Enumerable.Empty<XElement>();
            }
            return container.Descendants().Where(o => o.Name.LocalName == localName);
        }

        /// <summary>
        /// Value of the first attribute with this local name, in any namespace: OPF files write
        /// both "opf:scheme" and "scheme".
        /// </summary>
        public static string AttributeValue(this XElement element, string localName)
        {
            if (element == null)
            {
                return null;
            }
            // The fallback accepts any namespace but skips xmlns declarations, so
            // xmlns:scheme="..." is never returned as the value of scheme.
            var attribute = element.Attribute(localName)
                ?? element.Attributes().FirstOrDefault(o => o.Name.LocalName == localName && o.Name.Namespace != XNamespace.Xmlns);
            return attribute?.Value;
        }

        public static bool IsDc(this XElement element, string localName)
        {
            // The namespace must match too, so a title element with no namespace is not Dublin
            // Core here.
            return element.Name.LocalName == localName && element.Name.NamespaceName == Constants.DcNamespace;
        }

        /// <summary>
        /// Collapses runs of whitespace and trims; null or blank gives null.
        /// </summary>
        public static string CleanText(string value)
        {
            if (value == null)
            {
                return null;
            }
            // For example "  A\n\tB " becomes "A B", and a whitespace-only value trims to empty
            // and gives null.
            var cleaned = WhitespaceRegex.Replace(value, " ").Trim();
            return cleaned.Length == 0 ? null : cleaned;
        }
    }
}
