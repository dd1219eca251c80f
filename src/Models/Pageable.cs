namespace Alessandria.Models
{
    /// <summary>
    /// One page of a filtered list, with the total count and the initials of all matches.
    /// </summary>
    public class Pageable<T>
    {
        public int Count { get; set; }

        public List<string> Initials { get; set; } = new List<string>();

        public IEnumerable<T> CurrentPage { get; set; } = Array.Empty<T>();
    }
}
