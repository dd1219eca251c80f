// Stand-in for the TMDbLib package (not served by any registry): only the members this project calls.
namespace TMDbLib.Objects.General;

/// <summary>One page of search results.</summary>
public class SearchContainer<T>
{
    public List<T> Results { get; set; } = [];
}
