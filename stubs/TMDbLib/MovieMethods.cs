// Stand-in for the TMDbLib package (not served by any registry): only the members this project calls.
namespace TMDbLib.Objects.Movies;

/// <summary>Extra parts to append to a movie reply.</summary>
[Flags]
public enum MovieMethods
{
    Credits = 1,
    Images = 2,
}
