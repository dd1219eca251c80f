using System.Collections.Generic;
using Alessandria.Helpers.EpubSharp.Format;
namespace Alessandria.Helpers.EpubSharp
{
    /// <summary>
    /// Contains a list of file entries [ Chapter1.html, Chapter2.html ...]
    /// that represents all available epub files
    /// </summary>
    public class EpubResources
    {
        /// <summary>
        /// Files grouped by kind. Each collection starts empty, and the setters are internal, so
        /// only this assembly replaces them.
        /// </summary>
        public ICollection<EpubTextFile> Html
        {
            get;
            internal set;
        } = new List<EpubTextFile>();
        public ICollection<EpubTextFile> Css
        {
            get;
            internal set;
        } = new List<EpubTextFile>();
        public ICollection<EpubByteFile> Images
        {
            get;
            internal set;
        } = new List<EpubByteFile>();
        public ICollection<EpubByteFile> Fonts
        {
            get;
            internal set;
        } = new List<EpubByteFile>();
        public ICollection<EpubFile> Other
        {
            get;
            internal set;
        } = new List<EpubFile>();
    }
    /// <summary>
    /// Ocf and Opf stay null until assigned. HtmlInReadingOrder starts as an empty list.
    /// </summary>
    public class EpubSpecialResources
    {
        public EpubTextFile Ocf
        {
            get;
            internal set;
        }
        public EpubTextFile Opf
        {
            get;
            internal set;
        }
        public List<EpubTextFile> HtmlInReadingOrder
        {
            get;
            internal set;
        } = new List<EpubTextFile>();
    }
    /// <summary>
    /// Represents the base class for all content files.
    /// </summary>
    public abstract class EpubFile
    {
        /// <summary>
        /// FileName with ContentDirectoryPath.
        /// </summary>
        public string FileName
        {
            get;
            set;
        }

        /// <summary>
        /// Identifies type of content.
        /// </summary>
        public EpubContentType ContentType
        {
            get;
            set;
        }

        /// <summary>
        /// Contains the server-reachable mime type.
        /// </summary>
        public string MimeType
        {
            get;
            set;
        }

        /// <summary>
        /// Raw file bytes. EpubTextFile reads and writes its text through this same array.
        /// </summary>
        public byte[] Content
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Represents binary content file within the Epub.
    /// Images, Fonts, etc
    /// </summary>
    public class EpubByteFile : EpubFile
    {
        /// <summary>
        /// Assigns the same references, so the new text file shares this file's Content array.
        /// </summary>
        internal EpubTextFile ToTextFile()
        {
            return new EpubTextFile
            {
                Content = Content,
                ContentType = ContentType,
                FileName = FileName,
                MimeType = MimeType
            };
        }
    }
    /// <summary>
    /// Represents text content file within the Epub.
    /// Css, (x)html, Xml, etc
    /// </summary>
    public class EpubTextFile : EpubFile
    {
        /// <summary>
        /// Decoded with Constants.DefaultEncoding on every get, so a null Content throws on read.
        /// The setter replaces Content with newly encoded bytes.
        /// </summary>
        public string TextContent
        {
            get
            {
                return Constants.DefaultEncoding.GetString(Content, 0, Content.Length);
            }
            set
            {
                Content = Constants.DefaultEncoding.GetBytes(value);
            }
        }
    }
}
