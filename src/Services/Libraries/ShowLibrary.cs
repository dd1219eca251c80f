/*
 * Keeps the show index in step with folders on disk: each immediate subfolder of a library folder
 * that holds video files becomes a show, and its video files become episodes. SearchNew adds
 * shows, SearchMoved refreshes their paths, and RemoveMissing drops shows whose folders are gone,
 * along with their cache folders. Inspect goes through every show to sync its episodes, pick up
 * poster, banner, fanart and .nfo files, write preview images into a per-show cache folder, and
 * read season, episode, title and plot from file names and .nfo XML. All methods work on the
 * shared _context and persist through _context.Save(). GetDevicesToSync maps each profile device
 * to the episode files it should receive.
 */
using Alessandria.Helpers;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Shows;
using Alessandria.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using System.Text.RegularExpressions;
using System.Xml;

namespace Alessandria.Services.Libraries
{

    #region Classes
    public class ShowLibrary : BaseLibrary<Show>
    {
        /// <summary>
        /// Used to analyze each episode's streams during content inspection.
        /// </summary>
        private readonly MediaConversionService _mediaConversionService;
        /// <summary>
        /// Episode file-name patterns, tried on the file name without its extension. The first four
        /// need a show name before the first hyphen, so a name like "Spider-Man - 1x01" matches
        /// none of them, and titles stop at the first dot.
        /// </summary>
        private static readonly List<Regex> _FileNameParseRegexs;
        /// <summary>
        /// Builds the patterns once for the type with RegexOptions.Compiled, so every inspection
        /// reuses them.
        /// </summary>
        static ShowLibrary()
        {
            // For "My Show - 2x05 - Pilot" the first pattern gives showname "My Show ", season 2,
            // episode 5 and title "Pilot". A bare "S02E05" matches only the sixth pattern, which
            // has no show name or title group.
            _FileNameParseRegexs = new List<Regex>
            {
                new Regex(@"^(?<showname>[^\-]*)-\s+(?<season>\d+)x(?<episode>\d+)[^\s\d]*\s+-\s+(?<title>[^\.]*)$",RegexOptions.Compiled | RegexOptions.IgnoreCase),
                new Regex(@"^(?<showname>[^\-]*)-\s+[Ss]{1}(?<season>\d+)[Ee]{1}(?<episode>\d+)[^\s\d]*\s+-\s+(?<title>[^\.]*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase),
                new Regex(@"^(?<showname>[^\-]*)-\s+(?<season>\d+)x(?<episode>\d+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase),
                new Regex(@"^(?<showname>[^\-]*)-\s+[Ss]{1}(?<season>\d+)[Ee]{1}(?<episode>\d+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase),
                new Regex(@"^(?<season>\d+)x(?<episode>\d+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase),
                new Regex(@"^[Ss]{1}(?<season>\d+)[Ee]{1}(?<episode>\d+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase),
                new Regex(@"^(?<season>\d+)x(?<episode>\d+)[^\s\d]*\s+-\s+(?<title>[^\.]*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase),
                new Regex(@"^[Ss]{1}(?<season>\d+)[Ee]{1}(?<episode>\d+)[^\s\d]*\s+-\s+(?<title>[^\.]*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase)
            };
        }
        public ShowLibrary(ConfigurationService configurationService, Models.Context.Context context, MediaConversionService mediaConversionService, MessageService messageService) : base(configurationService, context, messageService)
        {
            _mediaConversionService = mediaConversionService;
        }
        #region Search
        /// <summary>
        /// Recomputes every show's full path from its stored relative path and refreshes LastUpdate
        /// from the folder's write time. A failure on one show is logged with its relative path and
        /// the rest continue. All changes are saved once at the end.
        /// </summary>
        internal override void SearchMoved()
        {
            _log.Info("Searching for moved shows");
            foreach (var dbItem in _context.Shows)
            {
                try
                {
                    dbItem.FullPath = LocateFolderPath(dbItem.RelativePath);
                    DirectoryInfo di = new DirectoryInfo(dbItem.FullPath);
                    dbItem.LastUpdate = di.LastWriteTime;
                }
                catch (Exception caught)
                {
                    _log.Error(dbItem.RelativePath);
                    _log.Error(caught);
                }
            }
            _log.Info("Saving changes");
            _context.Save();
            _log.Info("Done saving changes");
            _log.Info("Done searching for moved shows");
        }
        /// <summary>
        /// Checks each immediate subfolder of libraryFolderPath. A show is matched by the id from
        /// its key file or by its relative path. It is created, titled with its folder name, only
        /// when neither matches.
        /// </summary>
        internal override void SearchNew(string libraryFolderPath)
        {
            // Libraray exists, searching for folders on disk that should be added
            _log.Info("Searching for new shows");
            foreach (var folder in Directory.GetDirectories(libraryFolderPath))
            {
                _log.Info($"Performing a quick check of {folder}");
                // GetFiles lists the whole tree before counting, so this quick check still reads
                // every file name under the folder.
                if (Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories).Count(a => a.IsVideo()) == 0)
                {
                    _log.Info($"{folder} does not contain any video file");
                    continue;
                }
                // Ensure the show folder contains the key file and get the id
                string showId = EnsureKeyFile(folder);
                // Generate the relative path
                string relativeFolderPath = GenerateRelativePath(folder);
                // Check if the show is already scanned
                var theShow = _context.Shows.FirstOrDefault(o => o.Id == showId || (o.RelativePath == relativeFolderPath));
                if (theShow == null)
                {
                    // New show was added
                    _log.Info($"Adding {folder}");
                    // Create the show object
                    theShow = new Show()
                    {
                        FullPath = folder,
                        RelativePath = relativeFolderPath,
                    };
                    // Title starts as the folder name; Inspect can replace it with the title from
                    // the show's .nfo.
                    theShow.Title = theShow.FolderName;
                    // Set last update
                    DirectoryInfo di = new DirectoryInfo(theShow.FullPath);
                    theShow.LastUpdate = di.LastWriteTime;
                    // Add it to the context
                    _context.Shows.Add(theShow);
                    // Save the context
                    _log.Info("Saving changes");
                    // Each new show is saved at once, before its id is handed to EnsureKeyFile
                    // below.
                    _context.Save();
                    _log.Info("Done saving changes");
                }
                // Ensure the show folder contains the key file with the show id
                EnsureKeyFile(folder, theShow.Id);
            }
            _log.Info("Done searching for new shows");
        }
        #endregion Search
        #region Remove Missing
        /// <summary>
        /// A show is removed when its FullPath is empty, lies outside every current library, or no
        /// longer exists. Its cache folder, CacheRootFolderPath/&lt;id&gt;, is deleted recursively
        /// first. ToArray snapshots the shows so they can be removed inside the loop. An exception
        /// from Directory.Delete ends the loop before the single save.
        /// </summary>
        protected override void RemoveMissing()
        {
            _log.Info("Removing missing shows");
            // Shows that are not in any library are removed
            foreach (var dbItem in _context.Shows.ToArray())
            {
                // The empty-path test comes first, so the other two checks never receive an empty
                // path.
                if (string.IsNullOrEmpty(dbItem.FullPath) || !InCurrentLibraries(dbItem.FullPath) || !FileHelpers.DirectoryExists(dbItem.FullPath, true))
                {
                    _log.Info($"Removing Show {dbItem.RelativePath}");
                    // Delete cache
                    _log.Info("Deleting Cache");
                    if (FileHelpers.DirectoryExists(Path.Combine(CacheRootFolderPath, dbItem.Id.ToString()), true))
                    {
                        Directory.Delete(Path.Combine(CacheRootFolderPath, dbItem.Id.ToString()), true);
                    }
                    _log.Info($"Removing from index");
                    _context.Shows.Remove(dbItem);
                }
            }
            _log.Info("Saving changes");
            _context.Save();
            _log.Info("Done saving changes");
            _log.Info("Done removing missing shows");
        }
        #endregion Rmove Missing
        #region Inspect
        /// <summary>
        /// Materializes the ids first, so the loop does not enumerate _context.Shows while each
        /// inspection changes and saves it. Each show runs in its own try. A failure is logged and
        /// broadcast, and the next show is still inspected.
        /// </summary>
        public override async Task Inspect(bool forceMetadataInspection = false, bool forceContentInspection = false)
        {
            foreach (var theShowId in _context.Shows.Select(o => o.Id).ToList())
            {
                try
                {
                    var inspectStart = DateTimeOffset.Now;
                    _log.Info($"Inspecting {theShowId}");
                    await Inspect(theShowId, forceMetadataInspection, forceContentInspection);
                    // The "###,###,##0" format rounds to whole milliseconds with group separators,
                    // e.g. 12345.6 prints as 12,346 in an English culture.
                    _log.Info($"Done inspecting; took {DateTimeOffset.Now.Subtract(inspectStart).TotalMilliseconds:###,###,##0} ms");
                }
                catch (Exception caught)
                {
                    _log.Error(caught, $"When inspecting {theShowId}");
                    _messageService.Broadcast(caught, $"When inspecting {theShowId}");
                }
            }
        }
        /// <summary>
        /// Syncs one show in stages: the episode list from the files, then show-level files and
        /// metadata, then each episode's subtitles, preview, metadata and stream analysis, saving
        /// after each stage. The id must exist: FindById's result is used with !, and a missing
        /// show throws a NullReferenceException at FullPath.
        /// </summary>
        public override async Task Inspect(string id, bool forceMetadataInspection = false, bool forceContentInspection = false)
        {
            var theShow = _context.Shows.FindById(id)!;
            // Search for episodes in the show folder
            foreach (var episodePath in Directory.EnumerateFiles(theShow.FullPath, "*.*", SearchOption.AllDirectories).Where(a => a.IsVideo()))
            {
                var relativeEpisodePath = GenerateRelativePath(episodePath);
                // Episodes are matched by relative path, ignoring case in the current culture.
                // Unmatched files become new Episode entries, and every matched or new entry gets
                // its path, write time and size refreshed.
                var theEpisode = theShow.ContentItems.Where(a => a.RelativePath.Equals(relativeEpisodePath, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                if (theEpisode == null)
                {
                    _log.Info($"Found new episode {episodePath}");
                    theEpisode = new Episode();
                    theShow.ContentItems.Add(theEpisode);
                }
                var episodeFile = new FileInfo(episodePath);
                theEpisode.FullPath = episodePath;
                theEpisode.RelativePath = relativeEpisodePath;
                theEpisode.LastUpdate = episodeFile.LastWriteTime;
                theEpisode.MainFileSize = episodeFile.Length;

            }
            // Delete episodes missing from files
            foreach (var dbEpisode in theShow.ContentItems.ToList())
            {
                // Iterates a ToList copy so entries can be removed. An episode whose file is gone
                // is dropped from the show.
                if (!File.Exists(dbEpisode.FullPath))
                {
                    theShow.ContentItems.Remove(dbEpisode);
                }
            }
            // Save changes
            _log.Info("Saving changes");
            // Persists the synced episode list before the metadata and content stages, whose
            // exceptions at show level are not caught here.
            _context.Save();
            _log.Info("Done saving changes");

            #region Computing Cache folder base path
            // The per-show cache folder is CacheRootFolderPath/<show id>; episode subfolders and
            // analysis files go inside it.
            var cacheFolderBasePath = Path.Combine(CacheRootFolderPath, theShow.Id.ToString());
            if (!FileHelpers.DirectoryExists(cacheFolderBasePath, true))
            {
                _log.Info("Cache folder does not exist, creating");
                Directory.CreateDirectory(cacheFolderBasePath);
            }
            #endregion Computing Cache folder base path
            #region Metadata Inspection
            // Looking for .nfo
            theShow.NFOFileName = Directory.EnumerateFiles(theShow.FullPath, "*.nfo", SearchOption.TopDirectoryOnly).FirstOrDefault();
            // EnumerateFiles returns paths that begin with theShow.FullPath, or null through
            // FirstOrDefault when nothing matches. When FullPath is rooted, Path.Combine below
            // returns these paths unchanged.
            theShow.BannerFileName = Directory.EnumerateFiles(theShow.FullPath, "banner.jpg", SearchOption.TopDirectoryOnly).FirstOrDefault();
            theShow.PosterFileName = Directory.EnumerateFiles(theShow.FullPath, "poster.jpg", SearchOption.TopDirectoryOnly).FirstOrDefault();
            theShow.FanartFileName = Directory.EnumerateFiles(theShow.FullPath, "fanart.jpg", SearchOption.TopDirectoryOnly).FirstOrDefault();
            // Updating all files last write time
            theShow.LastUpdate = new DirectoryInfo(theShow.FullPath)
                .EnumerateFileSystemInfos("*.*", SearchOption.AllDirectories)
                .Where(o => o.Name.IsVideo())
                .OrderByDescending(o => o.LastWriteTime)
                .Select(o => o.LastWriteTime)
                .FirstOrDefault();
            // LastUpdate above is the newest write time of any video entry under the folder, or
            // default(DateTime) when there is none. Show metadata is rebuilt only when
            // ShouldScanMetadata is set or the caller forces it.
            if (theShow.ShouldScanMetadata || forceMetadataInspection)
            {
                // Generating _preview.jpg
                var imagePath = Path.Combine(cacheFolderBasePath, "_preview.jpg");

                // The preview source is the poster, else the banner, else the fanart. With none of
                // them no image is written, yet the relative path below is still set.
                if (!string.IsNullOrEmpty(theShow.PosterFileName))
                {
                    ImageHelper.ResizeAndSaveAsJpg(Path.Combine(theShow.FullPath, theShow.PosterFileName), imagePath, 300);
                }
                else if (!string.IsNullOrEmpty(theShow.BannerFileName))
                {
                    ImageHelper.ResizeAndSaveAsJpg(Path.Combine(theShow.FullPath, theShow.BannerFileName), imagePath, 300);
                }
                else if (!string.IsNullOrEmpty(theShow.FanartFileName))
                {
                    ImageHelper.ResizeAndSaveAsJpg(Path.Combine(theShow.FullPath, theShow.FanartFileName), imagePath, 300);
                }
                // Removes the configured cache folder path and trims backslashes to get a relative
                // path. For example, with cache folder C:\cache, the path
                // C:\cache\abc\_preview.jpg becomes abc\_preview.jpg.
                theShow.PreviewImageRelativePath = imagePath.Replace(_configurationService.Configuration.Paths.CacheFolderPath, string.Empty).Trim('\\');
                // Scan metadata from NFO
                if (!string.IsNullOrEmpty(theShow.NFOFileName))
                {
                    try
                    {
                        XmlDocument xd = new XmlDocument();
                        string xmlContent = File.ReadAllText(theShow.NFOFileName);
                        // Wraps everything from the first <tvshow> to the end in <root>, so
                        // content after </tvshow> still parses as one document. Without <tvshow>,
                        // IndexOf gives -1, Insert throws, and the catch below logs it.
                        xmlContent = xmlContent.Insert(xmlContent.IndexOf("<tvshow>"), "<root>") + "</root>";
                        xd.LoadXml(xmlContent);
                        // A missing title or premiered node throws through the !, which skips the
                        // rest of this block.
                        theShow.Title = xd.SelectSingleNode("/root/tvshow/title")!.InnerText;
                        // Year is the first four characters of premiered, so a value shaped
                        // YYYY-MM-DD yields YYYY as an integer. Fewer than four characters throws
                        // and is logged.
                        theShow.Year = Convert.ToInt32(xd.SelectSingleNode("/root/tvshow/premiered")!.InnerText.Substring(0, 4));
                    }
                    catch (Exception caught)
                    {
                        _log.Error(caught);
                    }
                }
                // Stamped even when the .nfo could not be read.
                theShow.LastMetadataScan = DateTimeOffset.Now;
            }
            // Save changes
            _log.Info("Saving changes");
            _context.Save();
            _log.Info("Done saving changes");
            #endregion Metadata Inspection
            #region Content Inspection
            // Each episode runs in its own try, so a failure is logged and broadcast and the loop
            // moves on. All episode changes are saved together after the loop.
            foreach (var theEpisode in theShow.ContentItems)
            {
                try
                {
                    #region ExternalSubs
                    // Search for external subtitles
                    foreach (var subtitleFileName in Directory.EnumerateFiles(theShow.FullPath, $"{Path.GetFileNameWithoutExtension(theEpisode.FileName)}*.srt", SearchOption.AllDirectories).Select(Path.GetFileName))
                    {
                        // Ensure subtitle existence
                        if (!theEpisode.Subtitles.Any(o => o.FileName.Equals(subtitleFileName, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            // Subtitles are any .srt under the show folder whose name starts with
                            // the episode's base name. Only the file name is stored, and names are
                            // compared without regard to case.
                            theEpisode.Subtitles.Add(new Subtitle() { FileName = subtitleFileName });
                        }
                    }
                    // Remove missing external subtitles
                    foreach (var subtitle in theEpisode.Subtitles.ToList())
                    {
                        // Existence is checked against the episode's own folder, FolderPath.
                        if (!File.Exists(Path.Combine(theEpisode.FolderPath, subtitle.FileName)))
                        {
                            theEpisode.Subtitles.Remove(subtitle);
                        }
                    }
                    #endregion ExternalSubs
                    // Each episode's preview lives at <show cache>/<episode id>/_preview.jpg.
                    var cacheFileBasePath = Path.Combine(cacheFolderBasePath, theEpisode.Id.ToString());
                    #region Image Resize
                    if (!Directory.Exists(cacheFileBasePath))
                    {
                        Directory.CreateDirectory(cacheFileBasePath);
                    }
                    var imagePath = Path.Combine(cacheFileBasePath, "_preview.jpg");
                    #endregion Image Resize
                    #region Identifier
                    var existingNfoSearchPattern = $"{Path.GetFileNameWithoutExtension(theEpisode.FileName)}*.nfo";
                    var existingEpisodeThumbSearchPattern = $"{Path.GetFileNameWithoutExtension(theEpisode.FileName)}*-thumb.jpg";
                    #endregion Identifier
                    theEpisode.LastUpdate = File.GetLastWriteTime(theEpisode.FullPath);
                    // Both searches treat the episode base name as a prefix, look through all
                    // subfolders, and keep the first hit or null.
                    theEpisode.NFOFileName = Directory.EnumerateFiles(theShow.FullPath, existingNfoSearchPattern, SearchOption.AllDirectories).FirstOrDefault();
                    theEpisode.ThumbnailFileName = Directory.EnumerateFiles(theShow.FullPath, existingEpisodeThumbSearchPattern, SearchOption.AllDirectories).FirstOrDefault();
                    // The preview is rewritten on every inspection, whether or not metadata is
                    // rescanned.
                    if (!string.IsNullOrEmpty(theEpisode.ThumbnailFileName))
                    {
                        ImageHelper.ResizeAndSaveAsJpg(theEpisode.ThumbnailFileName, imagePath, 300);
                    }
                    else
                    {
                        // With no thumbnail, the preview is made from Resources/file-404.png
                        // instead.
                        ImageHelper.ResizeAndSaveAsJpg("Resources/file-404.png", imagePath, 300);
                    }
                    theEpisode.PreviewImageRelativePath = imagePath.Replace(_configurationService.Configuration.Paths.CacheFolderPath, string.Empty).Trim('\\');
                    if (theEpisode.ShouldScanMetadata || forceMetadataInspection)
                    {
                        if (!FileHelpers.DirectoryExists(cacheFileBasePath, true))
                        {
                            _log.Info("Cache folder does not exist, creating");
                            Directory.CreateDirectory(cacheFileBasePath);
                        }

                        // Check for Title - Season x Episode y #
                        var identification = _FileNameParseRegexs.Select(o => o.Match(Path.GetFileNameWithoutExtension(theEpisode.FileName))).Where(o => o.Success && o.Groups["season"].Success && o.Groups["episode"].Success).OrderByDescending(o => o.Groups.Count).FirstOrDefault();
                        // Tries every pattern on the base name and keeps the match whose pattern
                        // defines the most groups; OrderByDescending is stable, so equal counts
                        // keep list order. For example, "Show - 1x02 - Intro" matches only the
                        // first pattern, which has five groups counting group 0.
                        if (identification != null)
                        {
                            // Set Season
                            try
                            {
                                // Convert.ToInt32 turns "01" into 1. A digit run beyond int range
                                // throws OverflowException, which is only logged.
                                theEpisode.Season = Convert.ToInt32(identification.Groups["season"].Value);
                            }
                            catch (Exception caught)
                            {
                                _log.Info(caught);
                            }
                            // Set Episode
                            try
                            {
                                theEpisode.Number = Convert.ToInt32(identification.Groups["episode"].Value);
                            }
                            catch (Exception caught)
                            {
                                _log.Info(caught);
                            }
                            // Set Title
                            try
                            {
                                // For a pattern without a title group, the indexer returns an
                                // unsuccessful group with an empty Value, so Title becomes an
                                // empty string. A .nfo title below overrides it.
                                theEpisode.Title = identification.Groups["title"].Value;
                            }
                            catch (Exception caught)
                            {
                                _log.Info(caught);
                            }
                        }
                        // Read from NFO
                        if (!string.IsNullOrEmpty(theEpisode.NFOFileName))
                        {
                            // Values from the .nfo override those parsed from the file name. Each
                            // field has its own try, so a missing node, null under !, skips only
                            // that field.
                            try
                            {
                                XmlDocument xd = new XmlDocument();
                                // NFOFileName already includes its folder when the show path is
                                // rooted, in which case Path.Combine returns it unchanged.
                                string xmlContent = File.ReadAllText(Path.Combine(theEpisode.FolderPath, theEpisode.NFOFileName));
                                // Same <root> wrapping as the show .nfo, keyed on
                                // <episodedetails>. Without that tag, Insert throws and the outer
                                // catch logs it.
                                xmlContent = xmlContent.Insert(xmlContent.IndexOf("<episodedetails>"), "<root>") + "</root>";
                                xd.LoadXml(xmlContent);
                                try
                                {
                                    theEpisode.Title = xd.SelectSingleNode("/root/episodedetails/title")!.InnerText;
                                }
                                catch (Exception caught)
                                {
                                    _log.Info(caught);
                                }

                                try
                                {
                                    theEpisode.Season = Convert.ToInt32(xd.SelectSingleNode("/root/episodedetails/season")!.InnerText);
                                }
                                catch (Exception caught)
                                {
                                    _log.Info(caught);
                                }

                                try
                                {
                                    theEpisode.Number = Convert.ToInt32(xd.SelectSingleNode("/root/episodedetails/episode")!.InnerText);
                                }
                                catch (Exception caught)
                                {
                                    _log.Info(caught);
                                }

                                try
                                {
                                    theEpisode.Plot = xd.SelectSingleNode("/root/episodedetails/plot")!.InnerText;
                                }
                                catch (Exception caught)
                                {
                                    _log.Info(caught);
                                }
                            }
                            catch (Exception caught)
                            {
                                _log.Error(caught);
                            }
                        }
                        // Stamped even when neither the file name nor the .nfo supplied values.
                        theEpisode.LastMetadataScan = DateTimeOffset.Now;
                    }

                    // Stream analysis runs when ShouldScanStream is set or the caller forces it.
                    // The full analysis JSON goes to <show cache>/<episode id>_full_analysis.json,
                    // beside the episode folder rather than inside it.
                    if (theEpisode.ShouldScanStream || forceContentInspection)
                    {
                        theEpisode.StreamDescriptor = _mediaConversionService.Analyze(theEpisode.FullPath, Path.Combine(cacheFolderBasePath, $"{theEpisode.Id}_full_analysis.json"));
                        theEpisode.LastStreamScan = DateTimeOffset.Now;
                    }
                }
                catch (Exception caught)
                {
                    _log.Error(caught, $"When inspecting {theEpisode.FullPath}");
                    _messageService.Broadcast(caught, $"When inspecting {theEpisode.FullPath}");
                }
                #endregion Content Inspection
            }
            _log.Info("Saving changes");
            _context.Save();
            _log.Info("Done saving changes");
        }
        #endregion Inspect
        #region Reorganize
        protected override void ReorgFiles() { }
        protected override void ReorgFiles(string id) { }
        #endregion Reorganize
        /// <summary>
        /// For each device of every profile, lists all files in an episode's folder whose name
        /// starts with the episode base name, taken from shows whose ToDevices holds the device id.
        /// An episode is left out when the device's profile has a relation with progress at or past
        /// the stream duration, unless the device has PublishSeenElements set. For example, with
        /// duration 1800 s, progress 1800 excludes the episode and progress 900 keeps it.
        /// StreamDescriptor! is read only for such a relation. ToDictionary throws if one device
        /// key occurs twice.
        /// </summary>
        protected override Dictionary<Models.Context.Profiles.Device, List<string>> GetDevicesToSync()
        {
            return _context.Profiles.SelectMany(p => p.Devices)
                                    .ToDictionary(o => o, o => _context.Shows.Where(s => s.ToDevices.Contains(o.Id))
                                                                          .SelectMany(s => s.ContentItems)
                                                                          .Where(e => (o.PublishSeenElements || !e.ProfileRelations.Any(p => p.ProfileId == o.Parent.Id && !(p.Progress < e.StreamDescriptor!.DurationSeconds))))
                                                                          .SelectMany(e => Directory.EnumerateFiles(e.FolderPath, $"{Path.GetFileNameWithoutExtension(e.FileName)}*.*", SearchOption.TopDirectoryOnly))
                                                                          .ToList());
        }
    }
    #endregion Classes
}
