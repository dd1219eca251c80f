using Alessandria.Models;
using Alessandria.Models.Context.BaseItems;

namespace Alessandria.Controllers.Libraries
{
    /// <summary>
    /// Library-wide operations shared by every library controller, whatever item type it holds.
    /// </summary>
    public interface ILibraryController<T> where T : BaseItem
    {
        /// <summary>
        /// Returns general statistics for the whole of library
        /// </summary>
        LibraryStatistics<BaseItem> Statistics();

        IEnumerable<BaseItem> Recent();

        IEnumerable<string> Authors();

        /// <summary>
        /// Both ids are given as strings and are used as route values (see ToDevice).
        /// </summary>
        void AddToDevice(string itemId, string deviceId);
        void RemoveFromDevice(string itemId, string deviceId);

        List<string> BasePaths();

        /// <summary>
        /// Searches the context for the given query 
        /// </summary>
        /// <param name="query">The query to look for</param>
        /// <returns>A list of the matches</returns>
        IEnumerable<SearchResult> Search(string query);

        /// <summary>   
        /// Forces a full rereading of all the library.
        /// This is really not recommended to run on large libraries, as it will
        /// reread all files on disk and update the context accordingly.
        /// </summary> 
        void ForceMetadataInspection();
    }
}
