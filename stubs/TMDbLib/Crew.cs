// Stand-in for the TMDbLib package (not served by any registry): only the members this project calls.
namespace TMDbLib.Objects.Movies;

public class Crew
{
    public string Job { get; set; }
    public string Name { get; set; }
}
