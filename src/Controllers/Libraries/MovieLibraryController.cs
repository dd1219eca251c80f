/*
 * Serves the HTTP API for the movie library: statistics, search, paged listing with filters, item
 * details, deletion, moves between library folders, per-profile watch state, device sync flags,
 * share links and downloads. Most reads go through the shared `_context.Movies` collection and are
 * shaped per user with `ForProfile(_profileService.CurrentProfile)`. Progress on the current
 * profile's relation is compared with `StreamDescriptor.DurationSeconds` to decide whether a movie
 * counts as seen. Every write changes the context and then calls `_context.Save()`. Metadata work
 * is delegated to `MovieLibrary`, either queued through Hangfire or awaited in the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alessandria.Extensions;
using Alessandria.Helpers;
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Movies;
using Alessandria.Models.Context.Profiles;
using Alessandria.Services;
using Alessandria.Services.Libraries;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Humanizer;

namespace Alessandria.Controllers.Libraries
{
    [ApiController]
    [Route("api/movielibrary")]
    public class MovieLibraryController : BaseController, ILibraryControllerWithoutContainers<Movie>
    {
        /// <summary>
        /// Injected library service; it supplies the inspection jobs, the cache root, the valid
        /// library folders and moved-file detection.
        /// </summary>
        private readonly MovieLibrary _movieLibrary;

        public MovieLibraryController(ProfileService profileService, ConfigurationService configurationService, Context context, MovieLibrary movieLibrary) :
            base(profileService, configurationService, context)
        {
            _movieLibrary = movieLibrary;
        }

        [HttpGet]
        [Route("statistics")]
        public LibraryStatistics<BaseItem> Statistics()
        {
            // A movie is remaining when the current profile has no relation whose progress reaches
            // the movie's duration, so a movie with no relation at all counts as remaining.
            var response = new LibraryStatistics<BaseItem>
            {
                LibraryName = $"ui.movies",
                ContentItemsCount = _context.Movies.Count,
                RemainingContentItemsCount = _context.Movies.Count(c => !c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.StreamDescriptor.DurationSeconds))
            };

            // Fraction between 0 and 1, skipped when there are no movies to avoid dividing by
            // zero; for example 10 movies with 4 remaining gives (10 - 4) / 10 = 0.6.
            if (response.ContentItemsCount > 0) response.ProgressPercent = (double)(response.ContentItemsCount - response.RemainingContentItemsCount) / response.ContentItemsCount;

            // Same selection as Recent: unfinished movies, most watched by this profile first,
            // ties broken by the newest LastUpdate, capped at six.
            response.Recent = _context.Movies.
                Where(o => !o.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= o.StreamDescriptor.DurationSeconds)).
                OrderByDescending(o => o.ProfileRelations.Where(p => p.ProfileId == _profileService.CurrentProfile.Id).Sum(p => p.Progress)).
                ThenByDescending(o => o.LastUpdate).
                Take(6)
            .Select(o => o.ForProfile(_profileService.CurrentProfile));

            return response;
        }

        [HttpGet]
        [Route("recent")]
        public IEnumerable<BaseItem> Recent()
        {
            // Summing the profile's progress puts partly watched movies ahead of untouched ones
            // (progress 0); the list is materialized before ForProfile is applied to each item.
            return _context.Movies.
                Where(o => !o.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= o.StreamDescriptor.DurationSeconds)).
                OrderByDescending(o => o.ProfileRelations.Where(p => p.ProfileId == _profileService.CurrentProfile.Id).Sum(p => p.Progress)).
                ThenByDescending(o => o.LastUpdate).
                Take(6).
                ToList()
            .Select(o => o.ForProfile(_profileService.CurrentProfile));
        }

        /// <summary>
        /// Returns each director name once, trimmed, with empty pieces between separators dropped.
        /// </summary>
        [HttpGet]
        [Route(StandardRoutes.Authors)]
        public IEnumerable<string> Authors()
        {
            // Directors are stored joined with ';'.
            return _context.Movies.Where(o => !string.IsNullOrEmpty(o.Directors))
                .SelectMany(o => o.Directors.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Distinct();
        }

        [HttpGet]
        [Route(StandardRoutes.Search)]
        public IEnumerable<SearchResult> Search(string query, int resultLimitPerType = 10)
        {
            // Matches the query anywhere in Title or OriginalTitle, ignoring case under the
            // current culture.
            var movies = _context.Movies.Where(o =>
                (!string.IsNullOrEmpty(o.Title) && o.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)) ||
                (!string.IsNullOrEmpty(o.OriginalTitle) && o.OriginalTitle.Contains(query, StringComparison.CurrentCultureIgnoreCase)));
            // The limit is applied before ordering, so only the first resultLimitPerType matches
            // are sorted; within them, results whose display title contains the query come first,
            // because true sorts above false when descending. A movie with Year 1999 is shown as
            // "Title (1999)", and OriginalTitle is used when Title is null.
            return movies.Take(resultLimitPerType)
                .Select(o => new SearchResult() { Type = BaseTypes.Movie, Title = o.Year == null ? (o.Title ?? o.OriginalTitle) : $"{o.Title ?? o.OriginalTitle} ({o.Year})", Value = o.Id })
                .OrderByDescending(o => o.Title.Contains(query, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Interface form of Search, using the default limit of ten results.
        /// </summary>
        IEnumerable<SearchResult> ILibraryController<Movie>.Search(string query) => Search(query);

        [HttpPost]
        [Route("{itemId}/toDevice/{deviceId}")]
        public void AddToDevice(string itemId, string deviceId)
        {
            // The device is looked up in the current profile's devices and is only used for its
            // name in the log.
            var item = _context.Movies.FindById(itemId);
            var device = _profileService.CurrentProfile.Devices.FindById(deviceId);
            _log.Info($"Adding {item.Title} to sync with {device.Name}");
            // Keeps ToDevices free of duplicates; a repeated call returns here without saving or
            // logging completion.
            if (item.ToDevices.Contains(deviceId)) return;

            item.ToDevices.Add(deviceId);
            _context.Save();
            _log.Info($"Done adding {item.Title} to sync with {device.Name}");
        }

        [HttpDelete]
        [Route("{itemId}/toDevice/{deviceId}")]
        public void RemoveFromDevice(string itemId, string deviceId)
        {
            var item = _context.Movies.FindById(itemId);
            var device = _profileService.CurrentProfile.Devices.FindById(deviceId);
            _log.Info($"Removing {item.Title} from sync with {device.Name}");
            // Nothing is saved when the device was not linked, so repeated removals are harmless.
            if (!item.ToDevices.Contains(deviceId)) return;

            item.ToDevices.Remove(deviceId);
            _context.Save();
            _log.Info($"Done removing {item.Title} from sync with {device.Name}");
        }

        [HttpGet]
        [Route("basepaths")]
        public List<string> BasePaths()
        {
            return _configurationService.Configuration.Paths.MovieLibraryFolderPaths;
        }

        [HttpGet]
        [Route("forcemetadatainspection")]
        public void ForceMetadataInspection()
        {
            // Queued as a Hangfire background job so the request returns at once instead of
            // waiting for a whole-library inspection.
            BackgroundJob.Enqueue(() => _movieLibrary.Inspect(true, false));
        }

        [HttpGet]
        [Route("contentitems")]
        public Pageable<Movie> ContentItemsList([FromQuery] GetElementsParameters parameters)
        {
            var response = new Pageable<Movie>();

            var sortBy = string.Empty;
            var sortDesc = false;
            if (!string.IsNullOrEmpty(parameters.SortBy))
            {
                // SortBy is "field" or "field DESC"; for example "title DESC" gives sortBy "title"
                // and sortDesc true, and any other second word sorts ascending.
                sortBy = parameters.SortBy.Split(' ')[0];
                sortDesc = parameters.SortBy.Split(' ').ElementAtOrDefault(1) == "DESC";
            }

            var filterViews = new List<string>();
            // FilterView is a comma-separated list of view names such as "not-seen,published".
            if (!string.IsNullOrEmpty(parameters.FilterView)) filterViews.AddRange(StringHelper.CleanSplit(parameters.FilterView, ","));

            var list = _context.Movies.AsQueryable();

            if (parameters.Id != null) list = list.Where(o => o.Id == parameters.Id);
            if (parameters.VideoResolution != null) list = list.Where(o => o.StreamDescriptor == null || (o.StreamDescriptor.VideoResolution == parameters.VideoResolution));
            // A separator is forced onto the end of the base path, so "/movies" and "/movies/"
            // both become "/movies/" and do not match files under "/movies2".
            if (!string.IsNullOrEmpty(parameters.BasePath)) list = list.Where(o => o.FullPath.StartsWith(parameters.BasePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar));

            // Uses the same seen rule as Statistics: a movie is kept only when no relation of the
            // current profile has reached its duration.
            if (filterViews.Contains("not-seen")) list = list.Where(o => o.ProfileRelations.Count(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= o.StreamDescriptor.DurationSeconds) == 0);
            if (filterViews.Contains("not-scraped")) list = list.Where(o => o.TmdbId == null);
            // Keeps movies synced to at least one device belonging to the current profile.
            if (filterViews.Contains("published")) list = list.Where(o => o.ToDevices.Intersect(_profileService.CurrentProfile.Devices.Select(d => d.Id)).Any());

            // Initials are taken after the view filters but before the text filter, so the letter
            // list reflects the chosen view without being narrowed by the typed text.
            response.Initials = list.Where(o => o.Title != null && o.Title.Length > 0).Select(o => o.Title.Substring(0, 1)).Distinct().OrderBy(o => o).ToList();
            if (!string.IsNullOrEmpty(parameters.FilterText))
            {
                // One or two characters act as a title prefix, such as "Al" matching titles that
                // start with "Al"; three or more are searched anywhere in Title, Description or
                // Plot.
                if (parameters.FilterText.Length > 2)
                {
                    list = list.Where(o => (!string.IsNullOrEmpty(o.Title) && o.Title.Contains(parameters.FilterText, StringComparison.CurrentCultureIgnoreCase))
                    || (!string.IsNullOrEmpty(o.Description) && o.Description.Contains(parameters.FilterText, StringComparison.CurrentCultureIgnoreCase))
                    || (!string.IsNullOrEmpty(o.Plot) && o.Plot.Contains(parameters.FilterText, StringComparison.CurrentCultureIgnoreCase)));
                }
                else
                {
                    list = list.Where(o => !string.IsNullOrEmpty(o.Title) && o.Title.StartsWith(parameters.FilterText, StringComparison.CurrentCultureIgnoreCase));
                }
            }

            // Total number of matches before paging, for the client to count pages.
            response.Count = list.Count();

            // PageNumber is zero-based: page 2 with size 20 skips 40 items. With no sort field the
            // list is ordered by Title; otherwise the field name is pascalized, so "lastUpdate"
            // becomes "LastUpdate", and passed to the string-based OrderBy overload.
            response.CurrentPage = (string.IsNullOrEmpty(sortBy) ? list.OrderBy(o => o.Title) : sortDesc ? list.OrderByDescending(sortBy.Pascalize()) : list.OrderBy(sortBy.Pascalize())).Skip(parameters.PageNumber * parameters.PageSize).Take(parameters.PageSize)
                .ToList()
                .Select(o => o.ForProfile(_profileService.CurrentProfile));

            return response;
        }

        [HttpGet]
        [Route("contentitems/{contentItemId}")]
        public Movie ContentItemDetails(string contentItemId)
        {
            return _context.Movies.FindById(contentItemId).ForProfile(_profileService.CurrentProfile);
        }

        [HttpDelete]
        [Route("contentitems/{contentItemId}")]
        public void ContentItemRemove(string contentItemId)
        {
            var contentItem = _context.Movies.FindById(contentItemId);
            _log.Info($"Deleting {contentItem.Title}");

            // Deletion proceeds only when the folder path is longer than four characters, the
            // folder exists, it holds at most two subfolders and it contains the movie's file;
            // otherwise the method throws and nothing is saved.
            if (contentItem.FolderPath.Length > 4 &&
               FileHelpers.DirectoryExists(contentItem.FolderPath, true) &&
               Directory.GetDirectories(contentItem.FolderPath).Length <= 2 &&
               Directory.GetFiles(contentItem.FolderPath, contentItem.FileName).Length > 0
                )
            {
                // The movie's cache lives in a folder named after its Id under the library cache
                // root.
                var cacheFolder = Path.Combine(_movieLibrary.CacheRootFolderPath, contentItem.Id.ToString());
                Directory.Delete(contentItem.FolderPath, true);
                if (FileHelpers.DirectoryExists(cacheFolder, true))
                {
                    Directory.Delete(cacheFolder, true);
                }

                // The record is removed only after its folder is gone, and the removal is
                // persisted by the Save that follows.
                _context.Movies.Remove(contentItem);
                _log.Info($"Deleted {contentItem.Title}");
            }
            else
            {
                _log.Info($"Error deleting {contentItem.Title}: couldn't find the folder or the folder contains other folders, too risky to proceed");
                throw new Exception("Couldn't find the folder or the folder contains other folders, too risky to proceed.");
            }

            _context.Save();

            _log.Info($"Done deleting contentItemId  {contentItem.Title}");
        }

        [HttpPut]
        [Route("contentitems/{contentItemId}/completed/{completed}")]
        public void ContentItemMarkAs(string contentItemId, bool completed)
        {
            var contentItem = _context.Movies.FindById(contentItemId);
            _log.Info($"Marking {contentItem.Title} as {completed}");

            // Each profile keeps at most one relation per movie; one is created and attached on
            // first use.
            var profileRelation = contentItem.ProfileRelations.FirstOrDefault(o => o.ProfileId == _profileService.CurrentProfile.Id);
            if (profileRelation == null)
            {
                profileRelation = new ContentItemProfileRelation();
                contentItem.ProfileRelations.Add(profileRelation);
                profileRelation.ProfileId = _profileService.CurrentProfile.Id;
            }
            // Setting progress to the full duration makes the movie count as seen under the checks
            // in Statistics, Recent and the not-seen view, and 0 makes it unseen again.
            profileRelation.Progress = completed ? contentItem.StreamDescriptor.DurationSeconds : 0;
            _context.Save();

            _log.Info($"Done marking {contentItem.Title} as {(completed ? "read" : "unread")}");
        }

        [HttpGet]
        [Route("contentitems/{contentItemId}/forcemetadatainspection")]
        public async Task ContentItemForceMetadataInspection(string contentItemId)
        {
            // Unlike the library-wide variant, this inspection is awaited within the request.
            await _movieLibrary.Inspect(contentItemId, true, false);
        }

        [HttpPut]
        [Route("contentitems/{contentItemId}/properties/{fieldName}")]
        public void ContentItemUpdateProperty(string contentItemId, string fieldName, [FromBody] System.Text.Json.JsonElement newValue)
        {
            var contentItem = _context.Movies.FindById(contentItemId);
            // The field name and JSON value are handed to UpdatePropertyValue, and the result is
            // saved right after.
            contentItem.UpdatePropertyValue(fieldName, newValue);
            _context.Save();
        }

        [HttpPut]
        [Route("contentitems/{contentItemId}/basepath/{newBasePath}")]
        public void ContentItemMoveToBasePath(string contentItemId, [FromBody] string newBasePath)
        {
            // Only folders configured as library paths are accepted as destinations.
            if (!(_movieLibrary.LibraryFolderPaths.Contains(newBasePath))) throw new Exception($"'{newBasePath}' is not a valid destination.");

            var item = _context.Movies.FindById(contentItemId);
            var fullPath = item.FolderPath;
            // The movie keeps its folder name and is placed directly under the new base path.
            var newFullPath = Path.Combine(newBasePath, item.FolderName);
            if (Directory.Exists(newFullPath)) throw new Exception($"Destination folder already exists.");

            // Copy then delete: the source is removed only after the copy call has returned.
            FileHelpers.CopyDirectory(fullPath, newFullPath, true);
            Directory.Delete(fullPath, true);

            // SearchMoved is asked to find the relocated files before the context is saved.
            _movieLibrary.SearchMoved();

            _context.Save();
        }

        [HttpPut]
        [Route("contentitems/{contentItemId}/tmdbid/{tmdbId}")]
        public async Task ContentItemSetTmdbId(string contentItemId, int tmdbId)
        {
            var contentItem = _context.Movies.FindById(contentItemId);
            // The id is saved before inspection so the forced inspection runs against the new TMDb
            // id.
            contentItem.TmdbId = tmdbId;
            _context.Save();

            await _movieLibrary.Inspect(contentItemId, true, true);
        }


        [Produces("text/plain")]
        [HttpGet]
        [Route(StandardRoutes.ContentItemGetShareLink)]
        public string ContentItemGetShareLink(string contentItemId, bool raw, DateTimeOffset? notAfter)
        {
            // The token may carry an expiry given by notAfter and is embedded in the stream URL;
            // raw is passed on to the URL builder.
            var token = _profileService.GenerateShareToken(contentItemId, notAfter);
            return StreamsController.GetStreamUrl(token, BaseTypes.Movie, contentItemId, raw);
        }

        /// <summary>
        /// Interface form that always builds a non-raw link with no expiry.
        /// </summary>
        string ILibraryControllerWithoutContainers<Movie>.ContentItemGetShareLink(string contentItemId) => ContentItemGetShareLink(contentItemId, false, null);

        [HttpGet]
        [Route("contentitems/{contentItemId}/download")]
        [ProducesResponseType(typeof(PhysicalFileResult), 200)]
        public PhysicalFileResult ContentItemDownload(string contentItemId)
        {
            var item = _context.Movies.FindById(contentItemId);

            // Get contenttype
            new FileExtensionContentTypeProvider().TryGetContentType(Path.GetFileName(item.FullPath), out var contentType);

            // The content type is guessed from the file extension and falls back to
            // application/octet-stream when the extension is unknown.
            return new PhysicalFileResult(item.FullPath, contentType ?? "application/octet-stream");
        }

    }
}
