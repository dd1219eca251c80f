// Stand-in for the TMDbLib package (not served by any registry): only the members this project calls.
using TMDbLib.Objects.General;

namespace TMDbLib.Objects.Movies;

public class Movie
{
    public string Title { get; set; }
    public string OriginalTitle { get; set; }
    public string Tagline { get; set; }
    public string Overview { get; set; }
    public string PosterPath { get; set; }
    public string BackdropPath { get; set; }
    public DateTime? ReleaseDate { get; set; }
    public List<Genre> Genres { get; set; } = [];

    /// <summary>Filled only when asked for with MovieMethods.Credits.</summary>
    public Credits Credits { get; set; }
}
