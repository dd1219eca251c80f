/*
 * Exposes the comic library over HTTP under api/comiclibrary, with series as container items and
 * issues as content items held in each series' ContentItems. Reads go through the shared _context.
 * Per-profile state such as reading progress lives in each issue's ProfileRelations, matched on
 * the current profile's Id and compared with the issue's Length, and ForProfile is applied to what
 * is returned. Writes change entities, and for moves, renames and deletions also the files on disk
 * first, then call _context.Save. Path generation, placement checks, metadata inspection and cache
 * handling are delegated to the injected ComicLibrary.
 */
using Alessandria.Extensions;
using Alessandria.Helpers;
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Comics;
using Alessandria.Services;
using Alessandria.Services.Libraries;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Alessandria.Controllers.Libraries
{
    /// <summary>
    /// The _context, _profileService, _configurationService and _log fields used below are not
    /// declared in this class, so they come from BaseController, which receives three of them
    /// through the base constructor call.
    /// </summary>
    [ApiController]
    [Route("api/comiclibrary")]
    public class ComicLibraryController
        : BaseController, ILibraryControllerWithContainers<Series, Issue>
    {
        /// <summary>
        /// Library service injected through the constructor and used for the library root folders,
        /// relative path generation, placement checks, inspection, scanning and cache handling.
        /// </summary>
        private readonly ComicLibrary _comicLibrary;

        public ComicLibraryController(
            ProfileService profileService,
            ConfigurationService configurationService,
            Context context,
            ComicLibrary comicLibrary
        )
            : base(profileService, configurationService, context)
        {
            _comicLibrary = comicLibrary;
        }

        /// <summary>
        /// Builds the summary for the current profile. An issue counts as read when this profile
        /// has a relation whose Progress reaches the issue's Length, so with 40 issues of which 10
        /// are read, RemainingContentItemsCount is 30.
        /// </summary>
        [HttpGet("statistics")]
        public Models.LibraryStatistics<BaseItem> Statistics()
        {
            // ContainerItemsCount excludes the BlackHole series, while both issue sums cover every
            // series including BlackHole. Recent is the same query that Recent() runs: unfinished
            // non-BlackHole series ranked by summed progress, then by LastUpdate, at most six.
            var output = new LibraryStatistics<BaseItem>()
            {
                LibraryName = "ui.comics",
                ContainerItemsCount = _context.Series.Count(o => !(o.BlackHole)),
                ContentItemsCount = _context.Series.Sum(o => o.ContentItems.Count),
                RemainingContentItemsCount = _context.Series.Sum(o =>
                    o.ContentItems.Count(c => !c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.Length))
                ),
                Recent = _context.Series
                    .Where(o => !o.BlackHole && o.ContentItems.Count(c => c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.Length)) < o.ContentItems.Count)
                    .OrderByDescending(o => o.ContentItems.Sum(c => c.ProfileRelations.Where(p => p.ProfileId == _profileService.CurrentProfile.Id).Select(p => p.Progress).FirstOrDefault()))
                    .ThenByDescending(o => o.LastUpdate)
                    .Take(6)
                    .Select(o => o.ForProfile(_profileService.CurrentProfile))
            };

            // Guarded so an empty library leaves ProgressPercent unset instead of dividing by
            // zero.
            if (output.ContentItemsCount > 0)
            {
                // Yields a ratio from 0 to 1 rather than 0 to 100: 40 issues with 30 remaining
                // gives (40 - 30) / 40 = 0.25. The cast to double comes first so integer division
                // does not truncate the result to 0.
                output.ProgressPercent = (double)(output.ContentItemsCount - output.RemainingContentItemsCount) / output.ContentItemsCount;
            }

            return output;
        }

        [HttpGet("recent")]
        public IEnumerable<BaseItem> Recent()
        {
            // A series stays only while fewer of its issues are fully read than it has issues, so
            // finished series and series with no issues drop out. Ranking sums the current
            // profile's progress across issues, with FirstOrDefault giving 0 where no relation
            // exists, so issues at 10 and 5 (15) rank above a single issue at 12; ties fall back
            // to the newest LastUpdate.
            return _context.Series
                .Where(o => !o.BlackHole && o.ContentItems.Count(c => c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.Length)) < o.ContentItems.Count)
                .OrderByDescending(o => o.ContentItems.Sum(c => c.ProfileRelations.Where(p => p.ProfileId == _profileService.CurrentProfile.Id).Select(p => p.Progress).FirstOrDefault()))
                .ThenByDescending(o => o.LastUpdate)
                .Take(6)
                .Select(o => o.ForProfile(_profileService.CurrentProfile));
        }

        [HttpGet(StandardRoutes.Authors)]
        public IEnumerable<string> Authors()
        {
            // Series and issues carry no author (or publisher) field.
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Matches the query case-insensitively against series titles and issue titles, skipping
        /// BlackHole series and their issues, taking up to resultLimitPerType results of each kind.
        /// Issue results are labelled with the parent's Title entry, the issue number and the
        /// issue's own title, so series "X" issue 3 titled "Y" shows as "X #3 Y".
        /// </summary>
        [HttpGet(StandardRoutes.Search)]
        public IEnumerable<SearchResult> Search(string query, int resultLimitPerType = 10)
        {
            // The null-or-empty check runs first so Contains is never called on a missing title.
            var series = _context.Series.Where(o => !o.BlackHole && !string.IsNullOrEmpty(o.Title) && o.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase));
            var issues = _context.Series.Where(o => !o.BlackHole).SelectMany(o => o.ContentItems)
                .Where(o => !string.IsNullOrEmpty(o.Title) && o.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase));
            // Starting from an empty array lets both result sets be chained with Union, which also
            // drops entries that SearchResult considers equal.
            IEnumerable<SearchResult> results = Array.Empty<SearchResult>();
            // OrderByDescending on a bool puts matches first, and since the sort is stable, series
            // results stay ahead of issue results within each group.
            results = results
                .Union(series.Take(resultLimitPerType).Select(o => new SearchResult() { Type = BaseTypes.Series, Title = o.Title, Value = o.Id }))
                .Union(issues.Take(resultLimitPerType).Select(o => new SearchResult() { Type = BaseTypes.Issue, Title = $"{o.Parent["Title"]} #{o.Number} {o.Title}", Value = o.Id }))
                .OrderByDescending(o => o.Title.Contains(query, StringComparison.InvariantCultureIgnoreCase));
            return results;
        }

        /// <summary>
        /// Explicit interface implementation for the single-argument Search, which uses the default
        /// limit of 10 per type.
        /// </summary>
        IEnumerable<SearchResult> ILibraryController<Issue>.Search(string query) => Search(query);

        /// <summary>
        /// Marks a whole series for sync to one device by adding the device Id to the series'
        /// ToDevices. Repeated calls leave a single entry because of the Contains check. The device
        /// is looked up only among the current profile's devices and is used here for the log
        /// messages.
        /// </summary>
        [HttpPost("{itemId}/toDevice/{deviceId}")]
        public void AddToDevice(string itemId, string deviceId)
        {
            var item = _context.Series.FindById(itemId);
            var device = _profileService.CurrentProfile.Devices.FindById(deviceId);
            _log.Info("Adding " + item.Title + " to sync with " + device.Name);

            if (!item.ToDevices.Contains(deviceId))
            {
                item.ToDevices.Add(deviceId);
            }
            _context.Save();
            _log.Info("Done adding " + item.Title + " to sync with " + device.Name);
        }

        /// <summary>
        /// List.Remove takes out the first matching Id and does nothing when the Id is absent, but
        /// the method still saves and logs in that case.
        /// </summary>
        [HttpDelete("{itemId}/toDevice/{deviceId}")]
        public void RemoveFromDevice(string itemId, string deviceId)
        {
            var item = _context.Series.FindById(itemId);
            var device = _profileService.CurrentProfile.Devices.FindById(deviceId);
            _log.Info("Removing " + item.Title + " from sync with " + device.Name);
            item.ToDevices.Remove(deviceId);
            _context.Save();
            _log.Info("Done removing " + item.Title + " from sync with " + device.Name);
        }

        /// <summary>
        /// Lists the comic library root folders held in the configuration service's Paths settings.
        /// </summary>
        [HttpGet("basepaths")]
        public List<string> BasePaths() => _configurationService.Configuration.Paths.ComicLibraryFolderPaths;

        /// <summary>
        /// Passes the download URL, cover image URL and title to ComicLibrary; the request returns
        /// as soon as AddDirectDownload returns.
        /// </summary>
        [HttpPost("directdownloads")]
        public void AddDirectDownload(string downloadUrl, string imageUrl, string title)
        {
            _comicLibrary.AddDirectDownload(downloadUrl, imageUrl, title);
        }

        [HttpGet("forcemetadatainspection")]
        public void ForceMetadataInspection()
        {
            // Queues a library-wide inspection as a Hangfire background job, so the request
            // returns without waiting for it. Hangfire records the method and its arguments rather
            // than this instance, so the ComicLibrary that runs the job is created by Hangfire's
            // job activator.
            BackgroundJob.Enqueue(() => _comicLibrary.Inspect(true, false));
        }

        /// <summary>
        /// Builds one page of series. View filters narrow the query, Initials are computed from
        /// that narrowed set, and only then is the text filter applied before counting and paging.
        /// Because Initials come before FilterText, the list of initials keeps every letter
        /// available under the current view filters even while a text search is active.
        /// </summary>
        [HttpGet("containeritems")]
        public Pageable<Series> ContainerItemsList([FromQuery] GetElementsParameters parameters)
        {
            var output = new Pageable<Series>();

            // SortBy is read as a field name and a direction separated by a space: "Title DESC"
            // yields sortBy "Title" and sortByDesc true, and any other second word gives false.
            var sortBy = string.Empty;
            var sortByDesc = false;
            if (!string.IsNullOrEmpty(parameters.SortBy))
            {
                sortBy = parameters.SortBy.Split(' ')[0];
                sortByDesc = parameters.SortBy.Split(' ')[1] == "DESC";
            }

            // FilterView is a comma-separated list of view names split by CleanSplit. Each
            // recognised name below adds its own Where, so "not-read,monitored" keeps only series
            // that pass both filters.
            var filtersView = new List<string>();
            if (!string.IsNullOrEmpty(parameters.FilterView))
            {
                filtersView.AddRange(StringHelper.CleanSplit(parameters.FilterView, ","));
            }

            var query = _context.Series.AsQueryable();

            // Pre filters
            // ----------------------------------------------
            if (!string.IsNullOrEmpty(parameters.Id))
            {
                query = query.Where(o => o.Id == parameters.Id);
            }

            if (!string.IsNullOrEmpty(parameters.BasePath))
            {
                // TrimEnd removes every trailing separator and exactly one is appended, so
                // "/comics" and "/comics/" both become "/comics/" and do not match a sibling
                // folder such as "/comics2".
                query = query.Where(o => o.FullPath.StartsWith(parameters.BasePath.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar));
            }

            if (filtersView.Contains("not-read"))
            {
                // A series counts as not read while fewer of its issues are fully read by this
                // profile than it has issues; a series with no issues gives 0 < 0 and is excluded.
                query = query.Where(o => o.ContentItems.Count(c => c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.Length)) < o.ContentItems.Count);
            }

            if (filtersView.Contains("not-scraped"))
            {
                // Keeps series that have no ComicVineId and have not been opted out of scraping.
                query = query.Where(o => o.ComicVineId == null && o.IgnoreScraping == false);
            }

            if (filtersView.Contains("potentially-misplaced"))
            {
                query = query.Where(o => o.ContentItems.Any(c => c.PotentiallyMisplaced));
            }

            if (filtersView.Contains("missing-issues"))
            {
                // Matches any series whose ComicVineIssueCount differs from its issue count,
                // whether it has more issues or fewer.
                query = query.Where(o => o.ComicVineIssueCount != o.ContentItems.Count);
            }

            if (filtersView.Contains("monitored"))
            {
                query = query.Where(o => o.Monitor);
            }

            // Because filters combine as AND, choosing both monitored and not-monitored returns no
            // series.
            if (filtersView.Contains("not-monitored"))
            {
                query = query.Where(o => o.Monitor == false);
            }

            if (filtersView.Contains("updated-today"))
            {
                // DateTime.Today is local midnight, so this keeps series updated since the start
                // of the server's local day.
                query = query.Where(o => o.LastUpdate >= new DateTimeOffset(DateTime.Today));
            }

            if (filtersView.Contains("reading"))
            {
                // Reading means started but unfinished: at least one issue has a relation for this
                // profile, and not every issue is fully read.
                query = query.Where(o => o.ContentItems.Any(c => c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id))
                                    && o.ContentItems.Count(c => c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.Length)) < o.ContentItems.Count
                                   );
            }

            if (filtersView.Contains("published"))
            {
                // Published means the series is queued for at least one device of the current
                // profile; device Ids belonging to other profiles do not count.
                query = query.Where(o => o.ToDevices.Intersect(_profileService.CurrentProfile.Devices.Select(d => d.Id)).Any());
            }

            // Initials
            // ----------------------------------------------
            output.Initials = query
                .Where(o => (!string.IsNullOrEmpty(o.Title) && o.Title.Length > 0 && !o.BlackHole))
                .Select(o => o.Title.Substring(0, 1))
                .Distinct()
                .OrderBy(o => o)
                .ToList();

            // Filter Text
            // ----------------------------------------------
            if (!string.IsNullOrEmpty(parameters.FilterText))
            {
                // Text of three or more characters is searched anywhere in the title or
                // description. One or two characters match only titles that start with them, so
                // "B" lists titles beginning with B rather than every title containing a b.
                if (parameters.FilterText.Length > 2)
                {
                    query = query.Where(o => o.Title.Contains(parameters.FilterText, StringComparison.CurrentCultureIgnoreCase) ||
                                             (!string.IsNullOrEmpty(o.Description) && o.Description.Contains(parameters.FilterText, StringComparison.CurrentCultureIgnoreCase)));
                }
                else
                {
                    query = query.Where(o => o.Title.StartsWith(parameters.FilterText, StringComparison.CurrentCultureIgnoreCase));
                }
            }

            // Continue
            // ----------------------------------------------
            output.Count = query.Count();
            // Count is taken before paging so it reports all matches. The order is fixed whatever
            // SortBy says: descending on BlackHole puts that series first, then titles ascend.
            // PageNumber is zero-based, so page 2 with size 20 skips 40 and takes the next 20.
            output.CurrentPage = query
                .OrderByDescending(o => o.BlackHole)
                .ThenBy(o => o.Title)
                .Skip(parameters.PageNumber * parameters.PageSize)
                .Take(parameters.PageSize)
                .Select(o => o.ForProfile(_profileService.CurrentProfile));

            return output;
        }

        /// <summary>
        /// Fetches one series by Id and projects it for the current profile.
        /// </summary>
        [HttpGet("containeritems/{containerItemId}")]
        public Series ContainerItemDetails(string containerItemId)
        {
            return _context.Series.FindById(containerItemId)
                                   .ForProfile(_profileService.CurrentProfile);
        }

        [HttpDelete("containeritems/{containerItemId}")]
        public void ContainerItemRemove(string containerItemId)
        {
            // Deletes a series' folder, its cache folder and its record. An unknown Id gives 404,
            // and the BlackHole series is refused with 400.
            var series = _context.Series.FindById(containerItemId) ?? throw new HttpException(System.Net.HttpStatusCode.NotFound, "Series not found");

            if (series.BlackHole)
            {
                throw new HttpException(System.Net.HttpStatusCode.BadRequest, "This is the BlackHole!");
            }

            // Deletion proceeds only when every condition holds: a path longer than four
            // characters, an existing folder, at most two subfolders, and at least one *.cb* file
            // such as .cbz or .cbr directly inside. A folder with twelve .cbz files and one
            // subfolder qualifies; a folder holding only images does not, and that case logs a
            // warning and throws without deleting anything.
            if (series.FullPath.Length > 4 && FileHelpers.DirectoryExists(series.FullPath, true) && Directory.GetDirectories(series.FullPath).Length <= 2 && Directory.GetFiles(series.FullPath, "*.cb*").Length > 0)
            {
                // The cache folder is named after the series Id under CacheRootFolderPath, and its
                // path is built before anything is removed.
                var cacheFolder = Path.Combine(_comicLibrary.CacheRootFolderPath, series.Id.ToString());

                // The series folder is deleted first, then the cache, then the record, so if a
                // directory delete throws, the database entry is still there.
                Directory.Delete(series.FullPath, true);
                if (Directory.Exists(cacheFolder))
                    Directory.Delete(cacheFolder, true);

                _context.Series.Remove(series);
                _context.Save();
                _log.Info("Deleted containerItemId " + containerItemId);
            }
            else
            {
                _log.Warn("Error Deleting containerItemId " + containerItemId + ": couldn't find the folder or the folder contains other folders, too risky to proceed");
                throw new Exception("Couldn't find the folder or the folder contains other folders, too risky to proceed.");
            }
        }

        /// <summary>
        /// Re-inspects a single series and awaits it within the request, unlike the library-wide
        /// inspection, which is queued.
        /// </summary>
        [HttpGet("containeritems/{containerItemId}/forcemetadatainspection")]
        public async Task ContainerItemForceMetadataInspection(string containerItemId)
        {
            await _comicLibrary.Inspect(containerItemId, true, false);
        }

        /// <summary>
        /// Sets every issue of the series to fully read (Progress equals Length) or unread (0) for
        /// the current profile. Relations are created where missing, so issues this profile never
        /// opened are covered too.
        /// </summary>
        [HttpPut("containeritems/{containerItemId}/completed/{completed}")]
        public void ContainerItemMarkAs(string containerItemId, bool completed)
        {
            var series = _context.Series.FindById(containerItemId) ?? throw new HttpException(System.Net.HttpStatusCode.NotFound, "Series not found");
            foreach (var issue in series.ContentItems)
            {
                var relation = issue.ProfileRelations.FirstOrDefault(o => o.ProfileId == _profileService.CurrentProfile.Id);
                if (relation == null)
                {
                    relation = new ContentItemProfileRelation() { ProfileId = _profileService.CurrentProfile.Id };
                    issue.ProfileRelations.Add(relation);
                }
                relation.Progress = completed ? issue.Length : 0;
            }

            _context.Save();
        }

        /// <summary>
        /// Writes one named field from the JSON body through UpdatePropertyValue, then reruns the
        /// series and issue placement checks so their results are saved in the same call as the
        /// change.
        /// </summary>
        [HttpPut("containeritems/{containerItemId}/properties/{fieldName}")]
        public void ContainerItemUpdateProperty(string containerItemId, string fieldName, [FromBody] System.Text.Json.JsonElement newValue)
        {
            var series = _context.Series.FindById(containerItemId) ?? throw new HttpException(System.Net.HttpStatusCode.NotFound, "Series not found");
            series.UpdatePropertyValue(fieldName, newValue);

            _comicLibrary.CheckSeriesPlacement(series);
            _comicLibrary.CheckIssuesPlacement(series);

            _context.Save();
        }

        [HttpPut(StandardRoutes.ContainerItemMoveToBasePath)]
        public void ContainerItemMoveToBasePath(string containerItemId, [FromBody] string newBasePath)
        {
            // The destination must be one of ComicLibrary's LibraryFolderPaths and is compared as
            // an exact string, so a path that differs only by a trailing separator is rejected.
            if (!_comicLibrary.LibraryFolderPaths.Contains(newBasePath)) throw new Exception($"'{newBasePath}' is not a valid destination.");

            var series = _context.Series.FindById(containerItemId) ?? throw new HttpException(System.Net.HttpStatusCode.NotFound, "Series not found");
            if (series.BlackHole)
            {
                throw new HttpException(System.Net.HttpStatusCode.BadRequest, "This is the BlackHole!");
            }

            // The old path is kept so each issue's location relative to the series folder can be
            // rebuilt under the new one.
            var fullPath = series.FullPath;
            var newFullPath = Path.Combine(newBasePath, series.FolderName);
            if (Directory.Exists(newFullPath)) throw new Exception("Destination folder already exists.");

            _log.Info("Moving containerItemId " + containerItemId + " to " + newFullPath);
            // Copy then delete, so the move also works across drives.
            FileHelpers.CopyDirectory(fullPath, newFullPath, true);
            // The source is deleted only after CopyDirectory has returned, so if copying throws,
            // the original folder stays in place.
            Directory.Delete(fullPath, true);

            series.FullPath = newFullPath;
            series.RelativePath = _comicLibrary.GenerateRelativePath(newFullPath);
            foreach (var issue in series.ContentItems)
            {
                // Moving /a/Series to /b/Series turns /a/Series/Vol1/001.cbz into
                // /b/Series/Vol1/001.cbz, keeping any subfolders.
                issue.FullPath = Path.Combine(newFullPath, Path.GetRelativePath(fullPath, issue.FullPath));
                issue.RelativePath = _comicLibrary.GenerateRelativePath(issue.FullPath);
            }

            _context.Save();
            _log.Info("Done moving containerItemId " + containerItemId + " to " + newFullPath);
        }

        /// <summary>
        /// The new ComicVine id is saved before the awaited inspection, so it stays stored even if
        /// the inspection throws.
        /// </summary>
        [HttpPut("containeritems/{containerItemId}/comicvineid/{comicVineId}")]
        public async Task ContainerItemSetComicVineId(string containerItemId, int comicVineId)
        {
            var series = _context.Series.FindById(containerItemId) ?? throw new HttpException(System.Net.HttpStatusCode.NotFound, "Series not found");
            series.ComicVineId = comicVineId;
            _context.Save();
            await _comicLibrary.Inspect(containerItemId, true);
        }

        [HttpPut("containeritems/{containerItemId}/monitor/{monitor}")]
        public void ContainerItemSetMonitor(string containerItemId, bool monitor)
        {
            var series = _context.Series.FindById(containerItemId) ?? throw new HttpException(System.Net.HttpStatusCode.NotFound, "Series not found");
            series.Monitor = monitor;
            _context.Save();
        }

        [HttpPut("containeritems/{containerItemId}/ignorescraping/{ignoreScraping}")]
        public void ContainerItemSetIgnoreScraping(string containerItemId, bool ignoreScraping)
        {
            var series = _context.Series.FindById(containerItemId) ?? throw new HttpException(System.Net.HttpStatusCode.NotFound, "Series not found");
            series.IgnoreScraping = ignoreScraping;
            _context.Save();
        }

        /// <summary>
        /// Renames the series folder to ProposedFolderName within the same parent directory and
        /// rewrites the paths of the series and its issues. With no proposal, Path.Combine with an
        /// empty string returns the parent folder itself, which exists, so the request ends with
        /// 409 and nothing moves.
        /// </summary>
        [HttpGet("containeritems/{containerItemId}/rename")]
        public void ContainerItemRenameFolder(string containerItemId)
        {
            var series = _context.Series.FindById(containerItemId) ?? throw new HttpException(System.Net.HttpStatusCode.NotFound, "Series not found");
            var destinationPath = Path.Combine(Path.GetDirectoryName(series.FullPath), series.ProposedFolderName ?? string.Empty);
            if (Directory.Exists(destinationPath))
            {
                throw new HttpException(System.Net.HttpStatusCode.Conflict, "Destination folder already exists.");
            }

            var fullPath = series.FullPath;
            // Directory.Move works only within one volume; that holds here because the parent
            // directory does not change.
            Directory.Move(fullPath, destinationPath);

            series.FullPath = destinationPath;
            series.RelativePath = _comicLibrary.GenerateRelativePath(destinationPath);
            foreach (var issue in series.ContentItems)
            {
                issue.FullPath = Path.Combine(destinationPath, Path.GetRelativePath(fullPath, issue.FullPath));
                issue.RelativePath = _comicLibrary.GenerateRelativePath(issue.FullPath);
            }
            // Clearing both fields marks the proposal as applied, so the series no longer reports
            // as misplaced or offers the same rename.
            series.PotentiallyMisplaced = false;
            series.ProposedFolderName = null;
            _context.Save();
        }

        // ******************************************************************
        // ITEMS PART
        // ******************************************************************

        [HttpGet("contentitems")]
        public Pageable<Issue> ContentItemsList([FromQuery] GetElementsParameters parameters)
        {
            // Pages through the issues of the single series named by ContainerItemId. The other
            // filters only narrow within that series, and, as for series, SortBy is parsed but the
            // ordering below is fixed.
            var output = new Pageable<Issue>();

            var sortBy = string.Empty;
            var sortByDesc = false;
            if (!string.IsNullOrEmpty(parameters.SortBy))
            {
                sortBy = parameters.SortBy.Split(' ')[0];
                sortByDesc = parameters.SortBy.Split(' ')[1] == "DESC";
            }

            var filtersView = new List<string>();
            if (!string.IsNullOrEmpty(parameters.FilterView))
            {
                filtersView.AddRange(StringHelper.CleanSplit(parameters.FilterView, ","));
            }

            var items = _context.Series.SelectMany(o => o.ContentItems).Where(o => o.Parent.Id == parameters.ContainerItemId);

            // Pre filters
            // ----------------------------------------------
            if (!string.IsNullOrEmpty(parameters.Id))
            {
                items = items.Where(o => o.Id == parameters.Id);
            }

            if (!string.IsNullOrEmpty(parameters.BasePath))
            {
                items = items.Where(o => o.FullPath.StartsWith(parameters.BasePath.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar));
            }

            if (filtersView.Contains("not-read"))
            {
                // Not read means no relation for this profile reaches the issue's Length, which
                // includes issues that were never opened.
                items = items.Where(o => !o.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= o.Length));
            }

            if (filtersView.Contains("reading"))
            {
                // Reading means opened by this profile but not finished: Progress 5 of Length 22
                // matches, while Progress 22 does not.
                items = items.Where(o => o.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id)
                                         && !o.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= o.Length));
            }

            if (filtersView.Contains("not-scraped"))
            {
                items = items.Where(o => o.ComicVineId == null);
            }

            // Continue
            // ----------------------------------------------
            output.Count = items.Count();
            // Issues are ordered by ProposedSeriesTitle when one is set, otherwise by the parent's
            // Title entry, and then by Number. Within one series, issues carrying a proposal
            // therefore group apart from the rest. Paging is zero-based, as in the series list.
            output.CurrentPage = items.OrderBy(o => o.ProposedSeriesTitle ?? o.Parent["Title"])
                                      .ThenBy(o => o.Number)
                                      .Skip(parameters.PageNumber * parameters.PageSize)
                                      .Take(parameters.PageSize)
                                      .Select(o => o.ForProfile(_profileService.CurrentProfile));

            return output;
        }

        [HttpGet("contentitems/{contentItemId}")]
        public Issue? ContentItemDetails(string contentItemId)
        {
            // Issues are found by scanning every series' issues, and null is returned when no
            // issue has this Id.
            var item = _context.Series.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            return item?.ForProfile(_profileService.CurrentProfile);
        }

        [HttpDelete("contentitems/{contentItemId}")]
        public void ContentItemRemove(string contentItemId)
        {
            // Deletes the issue's file when it exists, then detaches the issue from its series. A
            // file already missing from disk still lets the record be removed.
            var selectedIssue = _context.Series.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            var selectedSeries = _context.Series.FindById(selectedIssue.Parent.Id);

            if (FileHelpers.FileExists(selectedIssue.FullPath, true))
            {
                System.IO.File.Delete(selectedIssue.FullPath);
            }
            selectedSeries.ContentItems.Remove(selectedIssue);
            _context.Save();
            _log.Info("Deleted contentItemId " + contentItemId);
        }

        [HttpPut("contentitems/{contentItemId}/completed/{completed}")]
        public void ContentItemMarkAs(string contentItemId, bool completed)
        {
            var item = _context.Series.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            // Same rule as the series version, for a single issue: Progress becomes Length or 0
            // for the current profile, and a relation is created if there is none.
            var relation = item?.ProfileRelations.FirstOrDefault(o => o.ProfileId == _profileService.CurrentProfile.Id);
            if (relation == null)
            {
                relation = new ContentItemProfileRelation() { ProfileId = _profileService.CurrentProfile.Id };
                item.ProfileRelations.Add(relation);
            }
            relation.Progress = completed ? item.Length : 0;
            _context.Save();
        }

        [HttpPut("contentitems/{contentItemId}/properties/{fieldName}")]
        public void ContentItemUpdateProperty(string contentItemId, string fieldName, [FromBody] System.Text.Json.JsonElement newValue)
        {
            var item = _context.Series.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            // The parent series is loaded so that issue placement can be rechecked across the
            // whole series after the field changes.
            var series = _context.Series.FindById(item.Parent.Id);
            item.UpdatePropertyValue(fieldName, newValue);

            _comicLibrary.CheckIssuesPlacement(series);

            _context.Save();
        }

        [HttpGet("contentitems/{contentItemId}/forcemetadatainspection")]
        public async Task ContentItemForceMetadataInspection(string contentItemId)
        {
            var item = _context.Series.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            // Inspection works per series, so forcing it for one issue inspects the whole parent
            // series.
            await _comicLibrary.Inspect(item.Parent.Id, true, false);
        }

        [HttpPut(StandardRoutes.ContentItemMoveToBasePath)]
        public void ContentItemMoveToBasePath(string contentItemId, [FromBody] string newBasePath)
        {
            if (!_comicLibrary.LibraryFolderPaths.Contains(newBasePath)) throw new Exception($"'{newBasePath}' is not a valid destination.");

            var item = _context.Series.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            // The issue keeps its series folder name and its series: only the file moves.
            var newFullPath = Path.Combine(newBasePath, item.RelativePath);
            // RelativePath is appended to the new root, so an issue at Series/001.cbz under the
            // old root lands at newBasePath/Series/001.cbz, and an existing file there stops the
            // move.
            if (System.IO.File.Exists(newFullPath)) throw new Exception("Destination file already exists.");

            _log.Info("Moving contentItemId " + contentItemId + " to " + newFullPath);
            // Creates the series subfolder under the new root when it is missing. File.Move also
            // works across volumes, where .NET copies the file and then deletes the source.
            Directory.CreateDirectory(Path.GetDirectoryName(newFullPath));
            System.IO.File.Move(item.FullPath, newFullPath);
            item.FullPath = newFullPath;
            item.RelativePath = _comicLibrary.GenerateRelativePath(newFullPath);

            _context.Save();
            _log.Info("Done moving contentItemId " + contentItemId + " to " + newFullPath);
        }

        [Produces("text/plain")]
        [HttpGet(StandardRoutes.ContentItemGetShareLink)]
        public string ContentItemGetShareLink(string contentItemId, DateTimeOffset? notAfter)
        {
            // Issues are streamed as pages: the link opens page 1, and the same token is valid
            // for every page, thumbnail and preview of the issue.
            var token = _profileService.GenerateShareToken(contentItemId, notAfter);
            return StreamsController.GetIssuePageUrl(token, contentItemId, StreamTypes.Page, 1);
        }

        /// <summary>
        /// The interface version has no expiry argument and passes null for notAfter, which leaves
        /// the token's lifetime to GenerateShareToken.
        /// </summary>
        string ILibraryControllerWithoutContainers<Issue>.ContentItemGetShareLink(string contentItemId) => ContentItemGetShareLink(contentItemId, null);

        [HttpPut("contentitems/{contentItemId}/comicvineid/{comicVineId}")]
        public async Task ContentItemSetComicVineId(string contentItemId, int comicVineId)
        {
            var item = _context.Series.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            // The issue's id is saved first, and then the whole parent series is reinspected.
            item.ComicVineId = comicVineId;
            _context.Save();
            await _comicLibrary.Inspect(item.Parent.Id, true);
        }

        [HttpPut("contentitems/{contentItemId}/readpages/{readPages}")]
        public void ContentItemUpdateReadPages(string contentItemId, int readPages)
        {
            var item = _context.Series.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            var relation = item.ProfileRelations.FirstOrDefault(o => o.ProfileId == _profileService.CurrentProfile.Id);

            if (relation == null)
            {
                relation = new ContentItemProfileRelation() { ProfileId = _profileService.CurrentProfile.Id, Progress = 0 };
                item.ProfileRelations.Add(relation);
            }
            // Progress only moves forward: reporting page 3 after page 10 keeps 10. Resetting
            // progress goes through ContentItemMarkAs with false, which sets it to 0.
            relation.Progress = Math.Max(relation.Progress, readPages);

            _context.Save();
        }

        [HttpPost("contentitems/{contentItemId}/reorg")]
        public async Task ContentItemReorg(string contentItemId)
        {
            var contentItem = _context.Series.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            var currentSeries = _context.Series.FindById(contentItem.Parent.Id);
            // ReorgMode chooses the action, and any other value matches no case, so the request
            // does nothing.
            switch (contentItem.ReorgMode)
            {
                case IssueReorgModes.CreateNewSeries:
                    await CreateNewContainer(currentSeries, contentItem);
                    break;

                case IssueReorgModes.MoveToExistingSeries:
                    await MoveContentItemToExistingContainerItem(currentSeries, contentItem);
                    break;

                case IssueReorgModes.Rename:
                    await RenameContentItemFile(currentSeries, contentItem);
                    break;
            }
        }

        [HttpDelete("contentitems/{contentItemId}/cache")]
        public void ContentItemClearCache(string contentItemId)
        {
            _comicLibrary.ClearIssueCache(contentItemId);
        }

        /// <summary>
        /// Moves the issue's file into the folder of the ProposedSeriesId series under
        /// ProposedFileName and re-parents the record. The first save stores the move before the
        /// awaited inspection of the target series, and the second save stores what
        /// CheckIssuesPlacement changed.
        /// </summary>
        private async Task MoveContentItemToExistingContainerItem(Series currentContainerItem, Issue contentItem)
        {
            var newSeries = _context.Series.FindById(contentItem.ProposedSeriesId);
            var newFullPath = System.IO.Path.Combine(newSeries.FullPath, contentItem.ProposedFileName);

            // An existing file with the target name stops the operation before any file or record
            // changes.
            if (System.IO.File.Exists(newFullPath)) { throw new Exception("Destination file already exists."); }

            System.IO.File.Move(contentItem.FullPath, newFullPath);

            currentContainerItem.ContentItems.Remove(contentItem);
            newSeries.ContentItems.Add(contentItem);
            contentItem.FullPath = newFullPath;
            contentItem.RelativePath = _comicLibrary.GenerateRelativePath(newFullPath);

            _context.Save();

            await _comicLibrary.Inspect(newSeries.Id, false);

            _comicLibrary.CheckIssuesPlacement(newSeries);
            _context.Save();
        }

        /// <summary>
        /// Creates a folder named from ProposedSeriesTitle under the first library root and moves
        /// the file there, using FileName when no ProposedFileName is set. A library scan then
        /// creates the Series record, which is found by its FullPath, inspected and checked for
        /// placement. A proposed title "Saga" gives a folder Saga under that root.
        /// </summary>
        private async Task CreateNewContainer(Series currentContainerItem, Issue contentItem)
        {
            var srcPath = contentItem.FullPath;
            var destinationFolderPath = Path.Combine(_comicLibrary.LibraryFolderPaths[0], StringHelper.FileNameSafe(contentItem.ProposedSeriesTitle));
            var destinationFilePath = Path.Combine(destinationFolderPath, contentItem.ProposedFileName ?? contentItem.FileName);

            // An existing folder with that name stops the reorganisation before any file moves.
            if (Directory.Exists(destinationFolderPath)) { throw new Exception("Destination folder already exists."); }

            Directory.CreateDirectory(destinationFolderPath);
            System.IO.File.Move(srcPath, destinationFilePath);
            // The old series loses the issue here, and the record for the new series comes from
            // SearchNew rather than from this entity.
            currentContainerItem.ContentItems.Remove(contentItem);
            _context.Save();

            _comicLibrary.SearchNew(_comicLibrary.LibraryFolderPaths[0]);
            // The new series is matched by FullPath equal to the folder just created, so SearchNew
            // must store the path in the same form Path.Combine produced.
            var series = _context.Series.FirstOrDefault(o => o.FullPath == destinationFolderPath);
            await _comicLibrary.Inspect(series.Id, false);

            _comicLibrary.CheckIssuesPlacement(series);
            _context.Save();
        }

        /// <summary>
        /// Renames the file within its own series folder to ProposedFileName, then saves,
        /// reinspects and rechecks placement in the same order as a move to another series.
        /// </summary>
        private async Task RenameContentItemFile(Series currentContainerItem, Issue contentItem)
        {
            var newFullPath = System.IO.Path.Combine(currentContainerItem.FullPath, contentItem.ProposedFileName);

            if (System.IO.File.Exists(newFullPath)) { throw new Exception("Destination file already exists."); }

            System.IO.File.Move(contentItem.FullPath, newFullPath);
            contentItem.FullPath = newFullPath;
            contentItem.RelativePath = _comicLibrary.GenerateRelativePath(newFullPath);

            _context.Save();

            await _comicLibrary.Inspect(currentContainerItem.Id, false);

            _comicLibrary.CheckIssuesPlacement(currentContainerItem);
            _context.Save();
        }

        [HttpGet("contentitems/{contentItemId}/download")]
        [ProducesResponseType(typeof(PhysicalFileResult), 200)]
        public PhysicalFileResult ContentItemDownload(string contentItemId)
        {
            var issue = _context.Series.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.Id == contentItemId);
            // The content type comes from the file name's extension. TryGetContentType leaves
            // mimeType null for unknown extensions, so those are sent as application/octet-stream.
            new FileExtensionContentTypeProvider().TryGetContentType(Path.GetFileName(issue.FullPath), out string mimeType);

            return new PhysicalFileResult(issue.FullPath, mimeType ?? "application/octet-stream");
        }
    }
}
