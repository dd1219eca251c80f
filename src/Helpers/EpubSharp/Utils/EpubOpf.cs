using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
namespace Alessandria.Helpers.EpubSharp.Utils
{
    /// <summary>
    /// OPF metadata lookups shared by EpubReader and EpubWriter, so both agree on which element
    /// holds which value.
    /// </summary>
    internal static class EpubOpf
    {
        /// <summary>
        /// The metadata element of the package, or null.
        /// </summary>
        public static XElement GetMetadata(XDocument opf)
        {
            return opf.Root.ElementByName("metadata") ?? opf.Root.DescendantsByName("metadata").FirstOrDefault();
        }

        /// <summary>
        /// Children of metadata.
        /// </summary>
        public static IEnumerable<XElement> GetItems(XElement metadata)
        {
            if (metadata == null)
            {
                return Enumerable.Empty<XElement>();
            }
            return metadata.Elements();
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
        /// An identifier is an ISBN by opf:scheme or by a "urn:isbn:" value.
        /// </summary>
        public static bool IsIsbn(XElement identifier)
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
            return false;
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
        /// Every id used in the document, to avoid collisions when adding elements.
        /// </summary>
        public static HashSet<string> GetIds(XDocument opf)
        {
            return new HashSet<string>(opf.Descendants().Select(o => o.AttributeValue("id")).Where(o => o != null), StringComparer.Ordinal);
        }
    }
}
