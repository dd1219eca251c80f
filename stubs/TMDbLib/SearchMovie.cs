// Stand-in for the TMDbLib package (not served by any registry): only the members this project calls.
namespace TMDbLib.Objects.Search;

public class SearchMovie
{
    public int Id { get; set; }
}
