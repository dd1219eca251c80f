/*
 * A bookmark at a page and paragraph of a book, tied to one profile by ProfileId, which
 * Book.ForProfile filters on.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Alessandria.Models.Context.Books;

public class BookBookmark : BaseModel
{
    public string ProfileId { get; set; }
    public int Page { get; set; }
    public int Paragraph { get; set; }
    public BookmarkTypes Type { get; set; } = BookmarkTypes.Generic;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
