using System.Collections.Generic;
using System.Xml.Linq;
using Alessandria.Helpers.EpubSharp.Format;
namespace Alessandria.Helpers.EpubSharp
{
    /// <summary>
    /// A whole EPUB held in memory, as read by EpubReader.
    /// </summary>
    public class EpubBook
    {
        public EpubFormat Format
        {
            get;
            internal set;
        } = new EpubFormat();
        /// <summary>
        /// Manifest files. FileName is relative to the OPF folder.
        /// </summary>
        public EpubResources Resources
        {
            get;
            internal set;
        } = new EpubResources();
        /// <summary>
        /// Bytes of the cover image, or null when the book declares none.
        /// </summary>
        public byte[] CoverImage
        {
            get;
            internal set;
        }
        /// <summary>
        /// Top-level entries of the nav (EPUB 3) or NCX (EPUB 2) contents table. FileName uses
        /// the same base as EpubFile.FileName; the fragment goes in Anchor.
        /// </summary>
        public IEnumerable<EpubChapter> TableOfContents
        {
            get;
            internal set;
        } = new List<EpubChapter>();

        internal EpubSpecialResources SpecialResources
        {
            get;
            set;
        } = new EpubSpecialResources();
        internal EpubVersion Version
        {
            get;
            set;
        }
        /// <summary>
        /// The original file, which EpubWriter copies entry by entry.
        /// </summary>
        internal byte[] ArchiveData
        {
            get;
            set;
        }
        /// <summary>
        /// Zip entry name of the OPF, as stored in the archive.
        /// </summary>
        internal string OpfPath
        {
            get;
            set;
        }
        /// <summary>
        /// The parsed OPF. EpubWriter edits a copy, never this instance.
        /// </summary>
        internal XDocument OpfXml
        {
            get;
            set;
        }
    }
}
