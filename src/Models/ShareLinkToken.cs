namespace Alessandria.Models
{
    /// <summary>
    /// The signed content of a share link: which item, and until when.
    /// </summary>
    public class ShareLinkToken
    {
        public string ItemId { get; set; }
        public DateTimeOffset NotAfter { get; set; }
    }
}
