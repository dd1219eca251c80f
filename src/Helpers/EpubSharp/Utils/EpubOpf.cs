using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
namespace Alessandria.Helpers.EpubSharp.Utils
{
    /// <summary>
    /// OPF metadata lookups shared by EpubReader and EpubWriter, so both agree on which element
    /// holds which value.
    /// </summary>
    internal static class EpubOpf
    {
        private static readonly Regex BareIsbnRegex = new Regex(@"^97[89][0-9]{10}$", RegexOptions.Compiled);

        /// <summary>
        /// The metadata element of the package, or null.
        /// </summary>
        public static XElement GetMetadata(XDocument opf)
        {
            return opf.Root.ElementByName("metadata") ?? opf.Root.DescendantsByName("metadata").FirstOrDefault();
        }

        /// <summary>
        /// Children of metadata, looking inside the OPF 1 style dc-metadata and x-metadata groups.
        /// </summary>
        public static IEnumerable<XElement> GetItems(XElement metadata)
        {
            if (metadata == null)
            {
                return Enumerable.Empty<XElement>();
            }
            return metadata.Elements().SelectMany(o => IsGroup(o) ? o.Elements() : new[] { o });
        }

        public static bool IsGroup(XElement element)
        {
            return element.Name.LocalName == "dc-metadata" || element.Name.LocalName == "x-metadata";
        }

        public static IEnumerable<XElement> GetDc(XElement metadata, string localName)
        {
            return GetItems(metadata).Where(o => o.IsDc(localName));
        }

        public static bool IsMeta(XElement element)
        {
            return element.Name.LocalName == "meta";
        }

        /// <summary>
        /// meta elements named (OPF 2 name/content) or with the property (EPUB 3) given.
        /// </summary>
        public static IEnumerable<XElement> GetMetas(XElement metadata, string nameOrProperty)
        {
            return GetItems(metadata).Where(o => IsMeta(o) && !IsRefinement(o)
                && (o.AttributeValue("name") == nameOrProperty || o.AttributeValue("property") == nameOrProperty));
        }

        public static string GetMetaValue(XElement meta)
        {
            if (meta == null)
            {
                return null;
            }
            return EpubXml.CleanText(meta.AttributeValue("content") ?? meta.Value);
        }

        public static bool IsRefinement(XElement element)
        {
            return !string.IsNullOrWhiteSpace(element.AttributeValue("refines"));
        }

        /// <summary>
        /// EPUB 3 meta elements that refine the element (refines="#id").
        /// </summary>
        public static IEnumerable<XElement> GetRefinements(XElement metadata, XElement element)
        {
            var id = element.AttributeValue("id");
            if (string.IsNullOrEmpty(id))
            {
                return Enumerable.Empty<XElement>();
            }
            return GetItems(metadata).Where(o => IsMeta(o) && o.AttributeValue("refines")?.Trim() == "#" + id);
        }

        public static string GetRefinementValue(XElement metadata, XElement element, string property)
        {
            return GetMetaValue(GetRefinements(metadata, element).FirstOrDefault(o => o.AttributeValue("property") == property));
        }

        /// <summary>
        /// The dc:identifier that package@unique-identifier names, else the first one.
        /// </summary>
        public static XElement GetUniqueIdentifier(XDocument opf, XElement metadata)
        {
            var identifiers = GetDc(metadata, "identifier").ToList();
            var uniqueId = opf.Root.AttributeValue("unique-identifier");
            return identifiers.FirstOrDefault(o => !string.IsNullOrEmpty(uniqueId) && o.AttributeValue("id") == uniqueId)
                ?? identifiers.FirstOrDefault();
        }

        /// <summary>
        /// An identifier is an ISBN by opf:scheme, by a "urn:isbn:" value, by an EPUB 3
        /// identifier-type refinement (ONIX codes 02 and 15), or by a bare 978/979 EAN.
        /// </summary>
        public static bool IsIsbn(XElement metadata, XElement identifier)
        {
            var scheme = identifier.AttributeValue("scheme");
            if (string.Equals(scheme?.Trim(), "ISBN", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            var value = identifier.Value.Trim();
            if (value.StartsWith("urn:isbn:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            var type = GetRefinementValue(metadata, identifier, "identifier-type");
            if (type != null && (type == "02" || type == "15" || type.Equals("ISBN", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            return string.IsNullOrEmpty(scheme) && BareIsbnRegex.IsMatch(value.Replace("-", string.Empty).Replace(" ", string.Empty));
        }

        public static string CleanIsbn(string value)
        {
            var cleaned = EpubXml.CleanText(value);
            if (cleaned == null)
            {
                return null;
            }
            foreach (var prefix in new[] { "urn:isbn:", "isbn:" })
            {
                if (cleaned.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    cleaned = cleaned.Substring(prefix.Length).Trim();
                }
            }
            return cleaned.Length == 0 ? null : cleaned;
        }

        /// <summary>
        /// EPUB 3 belongs-to-collection metas that can hold a series: typed "series" or untyped.
        /// Typed ones come first.
        /// </summary>
        public static IEnumerable<XElement> GetSeriesCollections(XElement metadata)
        {
            return GetMetas(metadata, "belongs-to-collection")
                .Select(o => new { Element = o, Type = GetRefinementValue(metadata, o, "collection-type") })
                .Where(o => o.Type == null || o.Type == "series")
                .OrderBy(o => o.Type == "series" ? 0 : 1)
                .Select(o => o.Element)
                .ToList();
        }

        /// <summary>
        /// Every id used in the document, to avoid collisions when adding elements.
        /// </summary>
        public static HashSet<string> GetIds(XDocument opf)
        {
            return new HashSet<string>(opf.Descendants().Select(o => o.AttributeValue("id")).Where(o => o != null), StringComparer.Ordinal);
        }
    }
}
