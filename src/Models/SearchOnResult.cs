namespace Alessandria.Models
{
    /// <summary>
    /// One match of a search on a remote metadata provider.
    /// </summary>
    public class SearchOnResult
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string ImageUrl { get; set; }
        public string MoreData { get; set; }
    }
}
