/*
 * Holds one library's counts and a sequence of its recent items of type T; the collections start
 * empty, so an instance left unset holds no nulls.
 */
namespace Alessandria.Models
{
    /// <summary>
    /// Totals and recent items of one library.
    /// </summary>
    public class LibraryStatistics<T>
    {
        public string LibraryName { get; set; }
        public int ContainerItemsCount { get; set; }
        public int ContentItemsCount { get; set; }
        public int RemainingContentItemsCount { get; set; }
        public double ProgressPercent { get; set; }
        public Dictionary<string, int> OtherCounts { get; set; } = new Dictionary<string, int>();
        public IEnumerable<T> Recent { get; set; } = Array.Empty<T>();
    }
}
