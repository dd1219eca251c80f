// Stand-in for the TMDbLib package (not served by any registry): only the members this project calls.
namespace TMDbLib.Objects.General;

public class Genre
{
    public string Name { get; set; }
}
