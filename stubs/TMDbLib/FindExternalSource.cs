// Stand-in for the TMDbLib package (not served by any registry): only the members this project calls.
namespace TMDbLib.Objects.Find;

public enum FindExternalSource
{
    Imdb,
}
