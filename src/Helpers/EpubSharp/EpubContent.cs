using System.Collections.Generic;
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
        public ICollection<EpubByteFile> Images
        {
            get;
            internal set;
        } = new List<EpubByteFile>();
    }
    /// <summary>
    /// Ocf and Opf stay null until assigned.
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
