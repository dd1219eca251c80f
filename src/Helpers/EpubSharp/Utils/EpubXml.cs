using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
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
        private static readonly Regex NamedEntityRegex = new Regex(@"&([A-Za-z][A-Za-z0-9]*);", RegexOptions.Compiled);
        private static readonly Regex WhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// DTDs are ignored and never fetched. When the document uses HTML named entities
        /// (&amp;nbsp; and the like, common in XHTML), they are turned into character references
        /// and the parse is retried.
        /// </summary>
        public static XDocument Load(byte[] data, bool ignoreWhitespace)
        {
            try
            {
                return Load(new MemoryStream(data, false), ignoreWhitespace);
            }
            catch (XmlException)
            {
                var text = DecodeText(data);
                var fixedText = NamedEntityRegex.Replace(text, match =>
                {
                    switch (match.Groups[1].Value)
                    {
                        case "amp":
                        case "lt":
                        case "gt":
                        case "quot":
                        case "apos":
                            return match.Value;
                    }
                    var decoded = WebUtility.HtmlDecode(match.Value);
                    return decoded == match.Value
                        ? "&amp;" + match.Groups[1].Value + ";"
                        : string.Concat(decoded.EnumerateRunes().Select(o => $"&#{o.Value};"));
                });
                if (fixedText == text)
                {
                    throw;
                }
                return Load(new MemoryStream(new UTF8Encoding(false).GetBytes(RemoveEncodingDeclaration(fixedText)), false), ignoreWhitespace);
            }
        }

        private static XDocument Load(Stream stream, bool ignoreWhitespace)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreWhitespace = ignoreWhitespace,
                IgnoreComments = false
            };
            using (stream)
            using (var reader = XmlReader.Create(stream, settings))
            {
                return XDocument.Load(reader);
            }
        }

        private static string DecodeText(byte[] data)
        {
            using (var reader = new StreamReader(new MemoryStream(data, false), Constants.DefaultEncoding, true))
            {
                return reader.ReadToEnd();
            }
        }

        private static string RemoveEncodingDeclaration(string text)
        {
            // The text is re-encoded as UTF-8, so a declared UTF-16 encoding would no longer be true.
            return Regex.Replace(text, @"^(\uFEFF?<\?xml[^>]*?)\s+encoding\s*=\s*(""[^""]*""|'[^']*')", "$1");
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

        public static XElement ElementByName(this XContainer container, string localName)
        {
            return container.ElementsByName(localName).FirstOrDefault();
        }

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
            var attribute = element.Attribute(localName)
                ?? element.Attributes().FirstOrDefault(o => o.Name.LocalName == localName && o.Name.Namespace != XNamespace.Xmlns);
            return attribute?.Value;
        }

        public static bool IsDc(this XElement element, string localName)
        {
            var ns = element.Name.NamespaceName;
            return element.Name.LocalName == localName && (ns == Constants.DcNamespace || ns == Constants.LegacyDcNamespace);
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
            var cleaned = WhitespaceRegex.Replace(value, " ").Trim();
            return cleaned.Length == 0 ? null : cleaned;
        }
    }
}
