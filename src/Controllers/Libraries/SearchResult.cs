using Alessandria.Models;

namespace Alessandria.Controllers.Libraries
{
    /// <summary>
    /// One match of a library search: Value is the id (or the name) to open.
    /// </summary>
    public class SearchResult
    {
        public BaseTypes Type { get; set; }
        public string Title { get; set; }
        public string Value { get; set; }
    }
}
