namespace Alessandria.Helpers.EpubSharp.Format
{
    /// <summary>
    /// Parsed package documents of a book. Only the OPF is exposed.
    /// </summary>
    public class EpubFormat
    {
        public OpfDocument Opf
        {
            get;
            internal set;
        } = new OpfDocument();
    }
    public class OpfDocument
    {
        public OpfMetadata Metadata
        {
            get;
            internal set;
        } = new OpfMetadata();
    }
    /// <summary>
    /// Metadata read from the OPF. Every value is null when the file does not carry it.
    /// </summary>
    public class OpfMetadata
    {
        /// <summary>
        /// The first dc:title.
        /// </summary>
        public string Title
        {
            get;
            internal set;
        }
        /// <summary>
        /// The first dc:creator whose role is author (or not given), else the first dc:creator.
        /// </summary>
        public string FirstAuthor
        {
            get;
            internal set;
        }
        public string Description
        {
            get;
            internal set;
        }
        /// <summary>
        /// An ISBN dc:identifier without its "urn:isbn:" prefix. One that is not the package's
        /// unique identifier wins, so the value EpubWriter.SetIsbn13 adds is read back.
        /// </summary>
        public string ISBN
        {
            get;
            internal set;
        }
        /// <summary>
        /// From meta calibre:series.
        /// </summary>
        public string SeriesName
        {
            get;
            internal set;
        }
        /// <summary>
        /// From meta calibre:series_index, parsed with the invariant culture.
        /// </summary>
        public decimal? SeriesOrder
        {
            get;
            internal set;
        }
        /// <summary>
        /// The year that starts the publication dc:date.
        /// </summary>
        public int? Year
        {
            get;
            internal set;
        }
    }
}
