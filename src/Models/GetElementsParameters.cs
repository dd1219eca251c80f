using Alessandria.Models.Context.BaseItems;

namespace Alessandria.Models
{
    /// <summary>
    /// Query-string parameters of the list actions. Pages are zero-based.
    /// </summary>
    public class GetElementsParameters
    {
        public string Id { get; set; }
        /// <summary>
        /// "Field ASC" or "Field DESC".
        /// </summary>
        public string SortBy { get; set; }
        /// <summary>
        /// Comma separated list of views.
        /// </summary>
        public string FilterView { get; set; }
        public string FilterText { get; set; }
        public string BasePath { get; set; }
        public string Author { get; set; }
        public string ContainerItemId { get; set; }
        public VideoResolutions? VideoResolution { get; set; }
        public string AlbumName { get; set; }
        public string ArtistName { get; set; }
        public string PlayListID { get; set; }
        public bool Random { get; set; }
        public int Limit { get; set; } = 100;
        public int PageNumber { get; set; }
        public int PageSize { get; set; } = 50;
    }
}
