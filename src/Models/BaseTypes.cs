/*
 * Kinds of library item with no explicit values, so Album is 0 and Book is 9.
 */
namespace Alessandria.Models
{
    public enum BaseTypes
    {
        Album,
        Artist,
        Track,
        Series,
        Issue,
        Movie,
        Show,
        Episode,
        Author,
        Book,
    }
}
