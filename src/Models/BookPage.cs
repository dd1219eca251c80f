/*
 * Holds one page of book text, the first paragraph visible on it, and a string-keyed bookmark map
 * marked PersistIgnore.
 */
using Alessandria.ContractResolvers;
using Alessandria.Models.Context.Books;

namespace Alessandria.Models
{
    public class BookPage
    {
        public string Content { get; set; } = string.Empty;
        [PersistIgnore]
        public Dictionary<string, BookBookmark> Bookmarks { get; set; } = new Dictionary<string, BookBookmark>();
        public int FirstVisibleParagraph { get; set; }
    }
}
