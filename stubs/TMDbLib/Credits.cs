// Stand-in for the TMDbLib package (not served by any registry): only the members this project calls.
namespace TMDbLib.Objects.Movies;

public class Credits
{
    public List<Crew> Crew { get; set; } = [];
}
