/*
 * Bookmark kinds. Generic is 1, so FirstVisibleParagraph is 2 and 0 has no name.
 */
namespace Alessandria.Models.Context.Books
{
    public enum BookmarkTypes
    {
        Generic = 1,
        FirstVisibleParagraph
    }
}
