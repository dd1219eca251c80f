using System.Text;
namespace Alessandria.Helpers.EpubSharp
{
    /// <summary>
    /// Shared values of the EPUB helpers.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// UTF-8, used for zip entry names and for the text of EpubTextFile.
        /// </summary>
        public static readonly Encoding DefaultEncoding = Encoding.UTF8;

        internal const string ContainerPath = "META-INF/container.xml";
        internal const string MimetypePath = "mimetype";
        internal const string EpubMimetype = "application/epub+zip";
        internal const string OpfMediaType = "application/oebps-package+xml";
        internal const string NcxMediaType = "application/x-dtbncx+xml";

        internal const string OpfNamespace = "http://www.idpf.org/2007/opf";
        internal const string DcNamespace = "http://purl.org/dc/elements/1.1/";

        internal const string CalibreSeries = "calibre:series";
        internal const string CalibreSeriesIndex = "calibre:series_index";

        /// <summary>
        /// Id of the dc:identifier written by EpubWriter.SetIsbn13.
        /// </summary>
        internal const string IsbnIdentifierId = "isbn13";
    }
}
