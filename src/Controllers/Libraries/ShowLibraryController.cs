/*
 * Serves the REST API for a TV show library under api/showlibrary, where shows are the containers
 * and episodes are their content items. Every action reads or changes the shared `_context.Shows`
 * collection it inherits from `BaseController`, and calls `_context.Save()` after each change.
 * Watched state is stored per profile in `ContentItemProfileRelation` records tied to
 * `_profileService.CurrentProfile`: an episode counts as seen once its `Progress` reaches the
 * episode's duration. Folder and file deletes and moves run before the saved records change, so a
 * failed disk step leaves the stored paths untouched. The injected `ShowLibrary` supplies metadata
 * inspection, the cache root, the allowed library folders and relative-path generation.
 */
using System.IO;
using System.Threading.Tasks;
using Alessandria.Services.Libraries;
using Alessandria.Services;
using Alessandria.Models.Context;
using Alessandria.Models.Context.Shows;
using Microsoft.AspNetCore.Mvc;
using Alessandria.Models;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Helpers;
using System.Linq;
using System.Collections.Generic;
using Hangfire;
using Alessandria.Models.Context.Profiles;
using Microsoft.AspNetCore.StaticFiles;
using Alessandria.Extensions;

namespace Alessandria.Controllers.Libraries
{

    [ApiController]
    [Route("api/showlibrary")]
    public partial class ShowLibraryController : BaseController, ILibraryControllerWithContainers<Show, Episode>
    {
        /// <summary>
        /// Supplies inspection, the cache root folder, the allowed destination folders and
        /// relative-path generation for the delete and move actions.
        /// </summary>
        private readonly ShowLibrary _showLibrary;


        /// <summary>
        /// The base constructor keeps the profile, configuration and context services that the
        /// actions use as `_profileService`, `_configurationService` and `_context`.
        /// </summary>
        public ShowLibraryController(ProfileService profileService, ConfigurationService configurationService, Context context, ShowLibrary showLibrary) : base(profileService, configurationService, context)
        {
            _showLibrary = showLibrary;
        }



        //collection
        [HttpGet]
        [Route("statistics")]
        public LibraryStatistics<BaseItem> Statistics()
        {
            // ContainerItemsCount is the number of shows and ContentItemsCount is their total
            // number of episodes. Remaining counts episodes with no current-profile relation whose
            // Progress has reached the episode's Length.
            var result = new LibraryStatistics<BaseItem>
            {
                LibraryName = "ui.shows",
                ContainerItemsCount = _context.Shows.Count,
                ContentItemsCount = _context.Shows.Sum(o => o.ContentItems.Count),
                RemainingContentItemsCount = _context.Shows.Sum(o => o.ContentItems.Count(c => !c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.Length)))
            };
            // An empty library would divide by zero, so ProgressPercent then keeps its default.
            if (result.ContentItemsCount > 0)
            {
                // This is a fraction, not a percentage: with 40 episodes and 10 remaining, (40 -
                // 10) / 40 = 0.75.
                result.ProgressPercent = ((double)result.ContentItemsCount - result.RemainingContentItemsCount) / result.ContentItemsCount;
            }
            // Keeps shows with at least one unseen episode and puts the most-watched first. For
            // example, a show with 8 of 10 seen comes before one with 2 of 5, and a show with 5 of
            // 5 seen is left out. Ties go to the newest LastUpdate, and only six shows are kept.
            result.Recent = _context.Shows
                .Where(o => o.ContentItems.Count(c => c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.StreamDescriptor.DurationSeconds)) < o.ContentItems.Count)
                .OrderByDescending(o => o.ContentItems.Count(c => c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.StreamDescriptor.DurationSeconds)))
                .ThenByDescending(o => o.LastUpdate)
                .Take(6)
                .Select(o => o.ForProfile(_profileService.CurrentProfile));
            return result;
        }



        //collection
        [HttpGet]
        [Route("recent")]
        public IEnumerable<BaseItem> Recent()
        {
            // Uses the same selection as the Recent list in Statistics. ToList fetches the six
            // shows before each one is projected through ForProfile for the current profile.
            return _context.Shows
                .Where(o => o.ContentItems.Count(c => c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.StreamDescriptor.DurationSeconds)) < o.ContentItems.Count)
                .OrderByDescending(o => o.ContentItems.Count(c => c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.StreamDescriptor.DurationSeconds)))
                .ThenByDescending(o => o.LastUpdate)
                .Take(6)
                .ToList()
                .Select(o => o.ForProfile(_profileService.CurrentProfile));
        }



        //collection
        [HttpGet]
        [Route(StandardRoutes.Authors)]
        public IEnumerable<string> Authors()
        {
            // Shows and episodes carry no author field.
            return Enumerable.Empty<string>();
        }



        //collection
        [HttpGet]
        [Route(StandardRoutes.Search)]
        public IEnumerable<SearchResult> Search(string query, int resultLimitPerType = 10)
        {
            // Matches are case-insensitive under the current culture, and shows with a null or
            // empty title are skipped.
            var shows = _context.Shows.Where(o => !string.IsNullOrEmpty(o.Title) && o.Title.Contains(query, System.StringComparison.CurrentCultureIgnoreCase));
            // Episodes from every show are flattened into one sequence and matched on their own
            // title only.
            var episodes = _context.Shows.SelectMany(o => o.ContentItems).Where(o => !string.IsNullOrEmpty(o.Title) && o.Title.Contains(query, System.StringComparison.CurrentCultureIgnoreCase));
            // Starting from an empty sequence lets both result types be chained the same way with
            // Union.
            IEnumerable<SearchResult> results = System.Array.Empty<SearchResult>();
            // Each type is capped at resultLimitPerType on its own, so up to twice that many
            // results come back. An episode is labelled with its show's title read through the
            // parent's indexer, for example "Pilot (Star Wars)". OrderByDescending is stable, so
            // shows stay ahead of episodes among equal keys.
            results = results
                .Union(shows.Take(resultLimitPerType).Select(o => new SearchResult() { Type = BaseTypes.Show, Title = o.Title, Value = o.Id }))
                .Union(episodes.Take(resultLimitPerType).Select(o => new SearchResult() { Type = BaseTypes.Episode, Title = $"{o.Title} ({o.Parent["Title"]})", Value = o.Id }))
                .OrderByDescending(o => o.Title.Contains(query, System.StringComparison.InvariantCultureIgnoreCase));
            return results;
        }

        /// <summary>
        /// The interface version takes no limit, so it forwards with the default of 10 per type.
        /// </summary>
        IEnumerable<SearchResult> ILibraryController<Episode>.Search(string query) => Search(query);



        //action
        [HttpPost]
        [Route("{itemId}/toDevice/{deviceId}")]
        public void AddToDevice(string itemId, string deviceId)
        {
            // The device is looked up only among the current profile's devices.
            Show show = _context.Shows.FindById(itemId);
            Device device = _profileService.CurrentProfile.Devices.FindById(deviceId);
            _log.Info("Adding " + show.Title + " to sync with " + device.Name);
            // The check keeps the device id from being added twice, so repeating the POST changes
            // nothing.
            if (!show.ToDevices.Contains(deviceId))
            {
                show.ToDevices.Add(deviceId);
            }
            // Saves even when the id was already present.
            _context.Save();
            _log.Info("Done adding " + show.Title + " to sync with " + device.Name);
        }


        //action
        [HttpDelete]
        [Route("{itemId}/toDevice/{deviceId}")]
        public void RemoveFromDevice(string itemId, string deviceId)
        {
            Show show = _context.Shows.FindById(itemId);
            Device device = _profileService.CurrentProfile.Devices.FindById(deviceId);
            _log.Info("Removing " + show.Title + " from sync with " + device.Name);
            // Removing an id the show does not have leaves the list as it was, and the save still
            // runs.
            show.ToDevices.Remove(deviceId);
            _context.Save();
            _log.Info("Done removing " + show.Title + " from sync with " + device.Name);
        }




        //action
        [HttpGet]
        [Route("basepaths")]
        public List<string> BasePaths()
        {
            // Returns the configured show folder paths as they are stored in the configuration.
            return this._configurationService.Configuration.Paths.ShowLibraryFolderPaths;
        }



        //action
        [HttpGet]
        [Route("forcemetadatainspection")]
        public void ForceMetadataInspection()
        {
            // Queued as a Hangfire background job, so the request returns before the library-wide
            // Inspect overload runs.
            BackgroundJob.Enqueue(() => _showLibrary.Inspect(true, false));
        }








        /********** CONTAINER ITEM ENDPOINTS **********/




        //collection
        [HttpGet]
        [Route("containeritems")]
        public Pageable<Show> ContainerItemsList([FromQuery] GetElementsParameters parameters)
        {
            // Builds one page of shows: it parses the parameters, narrows the query with each
            // filter, takes the initials, applies the text filter, then counts and pages.
            var result = new Pageable<Show>();


            //Evaluate the sorting parameters
            string sortField = string.Empty;
            bool sortDescending = false;
            if (!string.IsNullOrEmpty(parameters.SortBy))
            {
                // SortBy is expected as "field DIRECTION". A value with no direction, or any
                // direction other than exactly "DESC", counts as ascending.
                sortField = parameters.SortBy.Split(' ')[0];
                sortDescending = parameters.SortBy.Split(' ').ElementAtOrDefault(1) == "DESC";
            }


            //Evaluate the filter view parameters
            var filterViews = new List<string>();
            if (!string.IsNullOrEmpty(parameters.FilterView))
            {
                // FilterView is a comma-separated list. For example, "not-seen,published" turns on
                // both filter views below.
                filterViews.AddRange(parameters.FilterView.CleanSplit(","));
            }


            // Each filter below reassigns `items`, so all the filters that are given combine with
            // AND.
            var items = _context.Shows.AsQueryable();


            //Id filters
            if (parameters.Id != null)
            {
                // The Id filter is an exact match and can be stacked with the others.
                items = items.Where(o => o.Id == parameters.Id);
            }


            //BasePath filters
            if (!string.IsNullOrEmpty(parameters.BasePath))
            {
                // Trailing separators are trimmed and exactly one is appended, so a base path such as
                // "/tv" does not also match "/tvextra/...".
                items = items.Where(o => o.FullPath.StartsWith(parameters.BasePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar));
            }


            //Generic filter views
            if (filterViews.Contains("not-seen"))
            {
                // Keeps shows with at least one episode not seen by the current profile. A show
                // with no episodes is dropped, because All is true on an empty list.
                items = items.Where(o => !o.ContentItems.All(c => c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.StreamDescriptor.DurationSeconds)));
            }


            if (filterViews.Contains("published"))
            {
                // A show is published when its ToDevices shares at least one id with the current
                // profile's devices. Devices belonging to other profiles do not count.
                items = items.Where(o => _profileService.CurrentProfile.Devices.Select(d => d.Id).Intersect(o.ToDevices).Any());
            }



            //Initials distinct query
            result.Initials = items
                .Where(o => !string.IsNullOrEmpty(o.Title) && o.Title.Length > 0)
                .Select(o => o.Title.Substring(0, 1))
                .Distinct()
                .OrderBy(o => o)
                .ToList();


            //Text filtering
            if (!string.IsNullOrEmpty(parameters.FilterText))
            {
                //since this query is constly, we should only filter by text when the filter text has a minimum of characters
                if (parameters.FilterText.Length > 2)
                {
                    // Text longer than two characters is matched anywhere in the title or the
                    // description. The initials were taken before this step, so the letter index
                    // ignores the text filter.
                    items = items.Where(o => (!string.IsNullOrEmpty(o.Title) && o.Title.Contains(parameters.FilterText, System.StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(o.Description) && o.Description.Contains(parameters.FilterText, System.StringComparison.CurrentCultureIgnoreCase)));
                }
                else
                {
                    // One or two characters are matched only as a title prefix. For example, "b"
                    // matches "Breaking Point" but not "Cobra".
                    items = items.Where(o => !string.IsNullOrEmpty(o.Title) && o.Title.StartsWith(parameters.FilterText, System.StringComparison.CurrentCultureIgnoreCase));
                }

            }



            //Pagination

            result.Count = items.Count();


            // Count is taken before paging, so it is the total across all pages. PageNumber starts
            // at zero: page 2 with size 20 skips 40 shows and takes 20, sorted by title.
            result.CurrentPage = items
                .OrderBy(o => o.Title)
                .Skip(parameters.PageNumber * parameters.PageSize)
                .Take(parameters.PageSize)
                .ToList()
                .Select(o => o.ForProfile(_profileService.CurrentProfile));




            return result;
        }




        //collection
        [HttpGet]
        [Route("containeritems/{containerItemId}")]
        public Show ContainerItemDetails(string containerItemId)
        {
            // Returns the show as seen by the current profile.
            return _context.Shows.FindById(containerItemId).ForProfile(_profileService.CurrentProfile);
        }





        //action
        [HttpDelete]
        [Route(StandardRoutes.ContainerItemRemove)]
        public void ContainerItemRemove(string containerItemId)
        {
            Show show = _context.Shows.FindById(containerItemId);
            // The delete below runs only when the path is longer than four characters, the folder
            // exists and some video file lies anywhere beneath it. This keeps a root-like path or
            // a folder with no videos from being wiped recursively.
            _log.Info("Deleting " + show.Title);

            // A real show folder holding videos; its subfolders are its seasons, however many.
            if (show.FullPath.Length > 4 &&
                FileHelpers.DirectoryExists(show.FullPath, true) &&
                Directory.GetFiles(show.FullPath, "*.*", SearchOption.AllDirectories).Any(a => a.IsVideo()))
            {
                // The cache path is built from the show id before anything is deleted.
                var cacheFolder = Path.Combine(_showLibrary.CacheRootFolderPath, show.Id.ToString());
                Directory.Delete(show.FullPath, true);
                // As in ShowLibrary.RemoveMissing, the cache folder may not exist yet.
                if (FileHelpers.DirectoryExists(cacheFolder, true))
                {
                    Directory.Delete(cacheFolder, true);
                }

                // The record is dropped only after the folders are gone. If a Directory.Delete
                // call throws, the show stays in the library.
                _context.Shows.Remove(show);
                _context.Save();
                _log.Info("Deleted " + show.Title);
            }
            else
            {
                // Here nothing on disk or in the context has changed; the exception reports the
                // refusal to the caller.
                _log.Warn("Error deleting " + show.Title + ": couldn't find the folder or it holds no videos, too risky to proceed");
                throw new System.Exception("Couldn't find the folder or it holds no videos, too risky to proceed.");
            }
        }



        //action
        [HttpGet]
        [Route("containeritems/{containerItemId}/forcemetadatainspection")]
        public async Task ContainerItemForceMetadataInspection(string containerItemId)
        {
            // Runs inline for this one show and is awaited, unlike the queued library-wide
            // inspection.
            await _showLibrary.Inspect(containerItemId, true, false);
        }



        //action
        [HttpPut]
        [Route("containeritems/{containerItemId}/completed/{completed}")]
        public void ContainerItemMarkAs(string containerItemId, bool completed)
        {
            Show show = _context.Shows.FindById(containerItemId);
            foreach (Episode cnt in show.ContentItems)
            {
                // Each episode may or may not already have a relation for the current profile.
                ContentItemProfileRelation cpr = cnt.ProfileRelations.FirstOrDefault(o => o.ProfileId == _profileService.CurrentProfile.Id);
                if (cpr == null)
                {
                    // A missing relation is created even when marking as unseen, so every episode
                    // ends up with one that has an explicit Progress.
                    cpr = new ContentItemProfileRelation
                    {
                        ProfileId = _profileService.CurrentProfile.Id
                    };
                    cnt.ProfileRelations.Add(cpr);
                }
                // Completed sets Progress to the full duration, which meets the >= test used by
                // the filters. For example, a 1500-second episode gets 1500, and unseen resets it
                // to 0.
                cpr.Progress = (completed ? cnt.StreamDescriptor.DurationSeconds : 0);
            }
            // One save covers every episode changed in the loop.
            _context.Save();
        }




        //action
        [HttpPut]
        [Route(StandardRoutes.ContainerItemUpdateProperty)]
        public void ContainerItemUpdateProperty(string containerItemId, string fieldName, [FromBody] System.Text.Json.JsonElement newValue)
        {
            Show show = _context.Shows.FindById(containerItemId);
            // UpdatePropertyValue chooses the property by name and converts the JSON value; its
            // rules decide which fields are accepted.
            show.UpdatePropertyValue(fieldName, newValue);
            _context.Save();
        }



        //action
        [HttpPut]
        [Route(StandardRoutes.ContainerItemMoveToBasePath)]
        public void ContainerItemMoveToBasePath(string containerItemId, [FromBody] string newBasePath)
        {
            // The destination must be one of the library's configured folders, compared as whole
            // strings.
            if (!_showLibrary.LibraryFolderPaths.Contains(newBasePath)) throw new System.Exception($"'{newBasePath}' is not a valid destination.");

            Show show = _context.Shows.FindById(containerItemId);
            var fullPath = show.FullPath;
            // The destination keeps the show's folder name. For example, "/media/tv2" plus "Show"
            // gives "/media/tv2/Show".
            var newFullPath = Path.Combine(newBasePath, show.FolderName);
            // The move refuses to merge into or overwrite an existing folder.
            if (Directory.Exists(newFullPath)) throw new System.Exception("Destination folder already exists.");

            _log.Info("Moving " + show.Title + " to " + newFullPath);
            // Copy then delete, so the move also works across drives.
            FileHelpers.CopyDirectory(fullPath, newFullPath, true);
            // The source is deleted only after the copy returns.
            Directory.Delete(fullPath, true);

            // Stored paths are updated only after the files are in place.
            show.FullPath = newFullPath;
            show.RelativePath = _showLibrary.GenerateRelativePath(newFullPath);
            foreach (Episode episode in show.ContentItems)
            {
                // Each episode path is rebased on the new folder: "/tv/Show/S01/e1.mkv" is
                // relative "S01/e1.mkv" and becomes "/tv2/Show/S01/e1.mkv".
                episode.FullPath = Path.Combine(newFullPath, Path.GetRelativePath(fullPath, episode.FullPath));
                episode.RelativePath = _showLibrary.GenerateRelativePath(episode.FullPath);
            }

            // One save writes the show and all of its episodes together.
            _context.Save();
            _log.Info("Done moving " + show.Title + " to " + newFullPath);
        }




        /********** CONTENT ITEM ENDPOINTS **********/





        //collection
        [HttpGet]
        [Route("contentitems")]
        public Pageable<Episode> ContentItemsList([FromQuery] GetElementsParameters parameters)
        {
            // Pages through the episodes of a single show. It has no initials or text filter,
            // unlike the show list.
            var result = new Pageable<Episode>();


            //Evaluate the sorting parameters
            string sortField = string.Empty;
            bool sortDescending = false;
            if (!string.IsNullOrEmpty(parameters.SortBy))
            {
                sortField = parameters.SortBy.Split(' ')[0];
                sortDescending = parameters.SortBy.Split(' ').ElementAtOrDefault(1) == "DESC";
            }


            //Evaluate the filter view parameters
            var filterViews = new List<string>();
            if (!string.IsNullOrEmpty(parameters.FilterView))
            {
                filterViews.AddRange(parameters.FilterView.CleanSplit(","));
            }

            // Only episodes whose parent is the show given by ContainerItemId are considered.
            var items = _context.Shows.SelectMany(o => o.ContentItems).Where(o => o.Parent.Id == parameters.ContainerItemId);


            //Id filters
            if (parameters.Id != null)
            {
                items = items.Where(o => o.Id == parameters.Id);
            }


            //BasePath filters
            if (!string.IsNullOrEmpty(parameters.BasePath))
            {
                // Trims separators the same way as the show list, so "/tv" does not match
                // "/tvextra".
                items = items.Where(o => o.FullPath.StartsWith(parameters.BasePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar));
            }


            //Generic filter views
            if (filterViews.Contains("not-seen"))
            {
                // Keeps episodes that have no relation for the current profile whose Progress has
                // reached the episode's duration.
                items = items.Where(o => !o.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= o.StreamDescriptor.DurationSeconds));
            }


            //Pagination

            result.Count = items.Count();


            // Episodes are sorted by season, then by number, and paged the same way as shows, with
            // a zero-based PageNumber.
            result.CurrentPage = items
                .OrderBy(o => o.Season)
                .ThenBy(o => o.Number)
                .Skip(parameters.PageNumber * parameters.PageSize)
                .Take(parameters.PageSize)
                .ToList()
                .Select(o => o.ForProfile(_profileService.CurrentProfile));



            return result;
        }



        //collection
        [HttpGet]
        [Route("contentitems/{contentItemId}")]
        public Episode ContentItemDetails(string contentItemId)
        {
            // An unknown id answers 404.
            return (_context.Shows.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId) ?? throw new Cloud.Dralenex.Shared.Web.Exceptions.HttpException(System.Net.HttpStatusCode.NotFound, "Episode not found")).ForProfile(_profileService.CurrentProfile);
        }




        //action
        [HttpDelete]
        [Route(StandardRoutes.ContentItemRemove)]
        public void ContentItemRemove(string contentItemId)
        {
            // The episode is searched across all shows, and its show is then fetched by the parent
            // id so it can be removed from that show's list.
            Episode episode = _context.Shows.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            Show show = _context.Shows.FindById(episode.Parent.Id);

            // When the file is already missing, nothing is deleted or saved and no error is
            // raised.
            if (FileHelpers.FileExists(episode.FullPath, true))
            {
                // Episode cache folders live inside the show's one.
                var cacheFolder = Path.Combine(_showLibrary.CacheRootFolderPath, show.Id.ToString(), episode.Id.ToString());
                // The video file is deleted first, then its cache folder if one exists.
                System.IO.File.Delete(episode.FullPath);
                if (FileHelpers.DirectoryExists(cacheFolder, true))
                {
                    Directory.Delete(cacheFolder, true);
                }

                // The episode leaves its show's list only after its file is gone.
                show.ContentItems.Remove(episode);
                _context.Save();
                _log.Info("Deleted contentItemId " + contentItemId);
            }
        }



        //action
        [HttpGet]
        [Route(StandardRoutes.ContentItemForceMetadataInspection)]
        public async Task ContentItemForceMetadataInspection(string contentItemId)
        {
            // Inspection works per show, so the episode's whole show is inspected.
            Episode episode = _context.Shows.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            await _showLibrary.Inspect(episode.Parent.Id, true, false);
        }



        //action
        [HttpPut]
        [Route(StandardRoutes.ContentItemUpdateProperty)]
        public void ContentItemUpdateProperty(string contentItemId, string fieldName, [FromBody] System.Text.Json.JsonElement newValue)
        {
            Episode episode = _context.Shows.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            // Same property update as for shows, applied to a single episode.
            episode.UpdatePropertyValue(fieldName, newValue);
            _context.Save();
        }



        //action
        [HttpPut]
        [Route(StandardRoutes.ContentItemMoveToBasePath)]
        public void ContentItemMoveToBasePath(string contentItemId, [FromBody] string newBasePath)
        {
            // Same destination check as the show move.
            if (!_showLibrary.LibraryFolderPaths.Contains(newBasePath)) throw new System.Exception($"'{newBasePath}' is not a valid destination.");

            Episode episode = _context.Shows.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            // The episode keeps its show folder name and its show: only the file moves.
            var newFullPath = Path.Combine(newBasePath, episode.RelativePath);
            // An existing file at the destination stops the move.
            if (System.IO.File.Exists(newFullPath)) throw new System.Exception("Destination file already exists.");

            _log.Info("Moving contentItemId " + contentItemId + " to " + newFullPath);
            // Creates the show and season folders under the new base, which may not exist yet when
            // this is the first episode moved there.
            Directory.CreateDirectory(Path.GetDirectoryName(newFullPath));
            System.IO.File.Move(episode.FullPath, newFullPath);
            // The show record's own FullPath stays at the old base.
            episode.FullPath = newFullPath;
            episode.RelativePath = _showLibrary.GenerateRelativePath(newFullPath);

            _context.Save();
            _log.Info("Done moving contentItemId " + contentItemId + " to " + newFullPath);
        }



        //action
        [Produces("text/plain")]
        [HttpGet]
        [Route(StandardRoutes.ContentItemGetShareLink)]
        public string ContentItemGetShareLink(string contentItemId, bool raw, System.DateTimeOffset? notAfter)
        {
            // The token covers only this content item, with the optional notAfter passed on to it.
            var token = _profileService.GenerateShareToken(contentItemId, notAfter);
            // The stream URL carries the token, and raw is passed through to StreamsController.
            return StreamsController.GetStreamUrl(token, BaseTypes.Episode, contentItemId, raw);
        }

        /// <summary>
        /// The interface version always asks for a non-raw link with no notAfter.
        /// </summary>
        string ILibraryControllerWithoutContainers<Episode>.ContentItemGetShareLink(string contentItemId) => ContentItemGetShareLink(contentItemId, false, null);



        //action
        [HttpPut]
        [Route("contentitems/{contentItemId}/completed/{completed}")]
        public void ContentItemMarkAs(string contentItemId, bool completed)
        {
            Episode cnt = _context.Shows.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            // Creates the current profile's relation if it is missing, then sets Progress to the
            // full duration or to 0, as the show-wide version does.
            ContentItemProfileRelation cpr = cnt.ProfileRelations.FirstOrDefault(o => o.ProfileId == _profileService.CurrentProfile.Id);
            if (cpr == null)
            {
                cpr = new ContentItemProfileRelation
                {
                    ProfileId = _profileService.CurrentProfile.Id
                };
                cnt.ProfileRelations.Add(cpr);
            }
            cpr.Progress = (completed ? cnt.StreamDescriptor.DurationSeconds : 0);
            _context.Save();
        }



        //action
        [HttpGet]
        [Route("contentitems/{contentItemId}/download")]
        [ProducesResponseType(typeof(PhysicalFileResult), 200)]
        public PhysicalFileResult ContentItemDownload(string contentItemId)
        {
            // Looks the episode up across all shows by id.
            Episode item = _context.Shows.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);

            // The content type comes from the file extension, for example ".mp4" gives
            // "video/mp4".
            var provider = new FileExtensionContentTypeProvider();
            var fileName = Path.GetFileName(item.FullPath);
            if (!provider.TryGetContentType(fileName, out string contentType))
            {
                // An unknown extension falls back to a generic binary type.
                contentType = "application/octet-stream";
            }
            // The file is sent straight from its full path on disk.
            return new PhysicalFileResult(item.FullPath, contentType);
        }



    }

}
