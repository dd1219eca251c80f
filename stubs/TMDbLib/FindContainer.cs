// Stand-in for the TMDbLib package (not served by any registry): only the members this project calls.
using TMDbLib.Objects.Search;

namespace TMDbLib.Objects.Find;

/// <summary>Reply of find/{id}; only the movie matches are read.</summary>
public class FindContainer
{
    public List<SearchMovie> MovieResults { get; set; } = [];
}
