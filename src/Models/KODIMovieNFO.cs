/*
 * Maps a Movie onto a class shaped for XmlSerializer with a movie root element. The parameterless
 * constructor is the one XmlSerializer needs; the other copies the fields and turns
 * semicolon-separated lists into one element per value.
 */
using System.Xml.Serialization;
using Alessandria.Models.Context.Movies;

namespace Alessandria.Models
{
    /// <summary>
    /// The movie .nfo file read by media centers: a &lt;movie&gt; root with the scraped metadata.
    /// </summary>
    [XmlRoot("movie")]
    public class KODIMovieNFO
    {
        public KODIMovieNFO()
        {
        }

        public KODIMovieNFO(Movie movie)
        {
            title = movie.Title;
            originaltitle = movie.OriginalTitle;
            // A null Year leaves year null, and XmlSerializer then writes no year element.
            year = movie.Year?.ToString();
            plot = movie.Plot;
            outline = movie.Outline;
            tagline = movie.Tagline;
            // For example Genres "Drama; Crime;" gives ["Drama", "Crime"]; a null field gives an
            // empty list, so no genre element is written.
            genre = movie.Genres?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() ?? [];
            director = movie.Directors?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() ?? [];
            credits = movie.Writers?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() ?? [];
            tmdbid = movie.TmdbId?.ToString();
            imdbid = movie.ImdbId;
        }

        public string title { get; set; }
        public string originaltitle { get; set; }
        public string year { get; set; }
        public string plot { get; set; }
        public string outline { get; set; }
        public string tagline { get; set; }
        /// <summary>
        /// XmlElement on a list writes each item as a repeated sibling element, with no wrapping
        /// element around them.
        /// </summary>
        [XmlElement("genre")]
        public List<string> genre { get; set; } = [];
        [XmlElement("director")]
        public List<string> director { get; set; } = [];
        [XmlElement("credits")]
        public List<string> credits { get; set; } = [];
        public string tmdbid { get; set; }
        public string imdbid { get; set; }
    }
}
