/*
 * Keeps the comic library index in step with the series folders on disk, fills series and issues
 * with metadata from file names and ComicVine, and fetches proposed downloads. Maintenance runs
 * through overrides called by BaseLibrary: series are found, re-located, pruned and de-duplicated,
 * then Inspect syncs each series' issue list and cache folders. Inspect also converts PDFs and
 * solid archives to plain CBZ, scrapes metadata and previews, and computes proposed names from the
 * configured Handlebars templates. Page images for reading are extracted on demand into a separate
 * volatile cache, with a lock so only one extraction per issue starts. Every step writes its
 * changes through the shared _context and saves before moving on.
 */
using Alessandria.Helpers;
using Alessandria.Models;
using Alessandria.Models.Context;
using Context = Alessandria.Models.Context.Context;
using Alessandria.Models.Context.Comics;
using Alessandria.Models.Context.Monitoring;
using Alessandria.Models.Context.Profiles;
using Alessandria.Services.MetadataProviders;
using Cloud.Dralenex.Shared.Shared.Helpers;
using HandlebarsDotNet;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Polly;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Common.Options;
using SharpCompress.Readers;
using SharpCompress.Writers;
using SharpCompress.Writers.Zip;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Alessandria.Services.Libraries;

/// <summary>
/// Works on Series records as the BaseLibrary content type, with each series holding its issues in
/// ContentItems; the two metadata services and the message service are the only collaborators
/// beyond the base class.
/// </summary>
public class ComicLibrary(ConfigurationService configurationService, Context context, GetComicsService getComicsService, ComicVineService comicVineService, MessageService messageService) : BaseLibrary<Series>(configurationService, context, messageService)
{
    // Indexer private members
    private readonly GetComicsService _getComicsService = getComicsService;
    /// <summary>
    /// ComicVine lookups are used both for series (by name or id) and for issues (by volume id and
    /// number, or by id) during Inspect.
    /// </summary>
    private readonly ComicVineService _comicVineService = comicVineService;

    // Cache folder
    private readonly string _issuesCachePath = Path.Combine(configurationService.Configuration.Paths.CacheFolderPath, "Volatile", "ServeIssuePageImage");
    /// <summary>
    /// Guards the check-and-create of an issue's page cache folder in EnsureIssueCache; the
    /// folder's existence is the sign that extraction has already been started, so the check and
    /// the creation must happen together.
    /// </summary>
    private readonly Lock _issuesCacheLock = new();

    // Parse regexes
    private static readonly List<Regex> _folderNameParseRegexs = [
        new("^(?<seriesname>.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase),
        new("^(?<seriesname>[^(]*)\\((?<year>\\d{4})\\)$", RegexOptions.Compiled | RegexOptions.IgnoreCase),
        ];
    /// <summary>
    /// File name patterns for issues; each one that matches is ranked by its count of capturing
    /// groups, so the most detailed pattern wins and list order only breaks ties. For "Lantern
    /// 012", the fourth pattern (seriesname and issue, three groups) beats the last catch-all (two
    /// groups) and yields issue 12.
    /// </summary>
    private static readonly List<Regex> _fileNameParseRegexs = [
        new("^(?<seriesname>.*)[vV](?<volume>\\d+)\\s+#(?<issue>\\d+)[^\\d]*\\s+(?<year>\\d{4})-(?<month>\\d{2})$", RegexOptions.Compiled | RegexOptions.IgnoreCase), // example Volume v3 #118 June 2017-07
		new("^(?<seriesname>.*)[^#]#(?<issue>\\d+)[^\\d]*\\s+(?<year>\\d{4})-(?<month>\\d{2})$", RegexOptions.Compiled | RegexOptions.IgnoreCase), // example #118 March 2017-05
        new("^(?<seriesname>.*)[^#]#(?<issue>\\d+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase), // example #118
		new("^(?<seriesname>.*)[^\\d]+(?<issue>\\d+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase), // Example: Cimmerian v1 002
		new("^(?<seriesname>.*)[^\\d]+(?<issue>\\d+)\\s+(?<year>\\d{4})-(?<month>\\d{2})$", RegexOptions.Compiled | RegexOptions.IgnoreCase), // Example: Cimmerian v1 002 2017-02
		new("^(?<seriesname>.*)[^\\d]+(?<issue>\\d+)[^(]+\\(of (?<issueCount>\\d+)[^(]+\\((?<year>\\d{4}).*$", RegexOptions.Compiled | RegexOptions.IgnoreCase), // example Cimmerian v1 002 (of 012) (2017) (Digital)
		new("^(?<seriesname>.*)#(?<issue>\\d+)\\s+-\\s+(?<title>.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase), // Example: One Thousand Million Man v1 #1 - Missing in Action
		new("^(?<seriesname>.*)[vV](?<volume>\\d+)\\s+-\\s+(?<title>[^(]*)\\((?<year>\\d{4}).*$", RegexOptions.Compiled | RegexOptions.IgnoreCase), // example: Secret Empire v1 - Omega (2017) (Gold) (digital) (Minutemen-DCP)
		new("^(?<seriesname>.*)[^\\d]+(?<issue>\\d+)[^(]*\\((?<year>\\d{4})-(?<month>\\d{1,2}).*$", RegexOptions.Compiled | RegexOptions.IgnoreCase), // example: Secret Empire v1 - Alpha (2017-01) (Capullo) (digital) (Minutemen-DCP) OR Huck 012 (2019-03) (digital) (Son of Ultron-DCP).cb
		new("^(?<seriesname>.*)[^\\d]+(?<issue>\\d+)[^(]*\\((?<year>\\d{4}).*$", RegexOptions.Compiled | RegexOptions.IgnoreCase),  // example: Secret Empire v1 - Alpha (2017) (Capullo) (digital) (Minutemen-DCP)
		new("^(?<seriesname>.*)[^(]*\\((?<year>\\d{4}).*$", RegexOptions.Compiled | RegexOptions.IgnoreCase),  // example: Secret Empire v1 - Alpha (2017) (Capullo) (digital) (Minutemen-DCP)
		new("^(?<seriesname>.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase),
    ];

    /// <summary>
    /// Recomputes RelativePath from FullPath for every series except the black hole, so stored
    /// relative paths follow the current library roots.
    /// </summary>
    protected override void PostMaintenance()
    {
        #region Legacy series path management

        foreach (var item in _context.Series.Where(o => !o.BlackHole))
            item.RelativePath = GenerateRelativePath(item.FullPath);

        // Save changes
        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");

        #endregion
    }

    /// <summary>
    /// Makes sure exactly one record represents the black hole folder, reusing any series found by
    /// key-file id, by path or by the BlackHole flag, and resetting its title and ComicVine link.
    /// </summary>
    protected override void ImportBlackHole()
    {
        _log.Info("Importing BlackHole");

        // The id returned from the folder's key file lets a black hole record be found again even
        // if its stored path changed.
        var seriesId = EnsureKeyFile(_blackHoleFolderPath);

        var series = _context.Series.FirstOrDefault(o => (o.Id == seriesId) || (o.FullPath == _blackHoleFolderPath) || o.BlackHole);
        if (series is null)
        {
            series = new Series();
            _context.Series.Add(series);
        }

        series.FullPath = _blackHoleFolderPath;
        series.Title = "_blackhole";
        series.BlackHole = true;
        series.ComicVineId = null;
        series.LastUpdate = Directory.GetLastWriteTime(series.FullPath);

        // Save changes
        _log.Info("Saving changes");
        // Saved before the cache folder and the second EnsureKeyFile call, both of which use
        // series.Id.
        _context.Save();
        _log.Info("Done saving changes");

        var cacheFolderPath = Path.Combine(CacheRootFolderPath, series.Id.ToString());
        Directory.CreateDirectory(cacheFolderPath);

        EnsureKeyFile(_blackHoleFolderPath, series.Id);

        _log.Info("Done importing BlackHole");
    }

    /// <summary>
    /// Re-resolves each non black hole series' folder from its RelativePath; a series that cannot
    /// be located keeps its old FullPath, is logged, and the loop goes on with the rest.
    /// </summary>
    internal override void SearchMoved()
    {
        _log.Info("Searching for moved series");
        foreach (var item in _context.Series.Where(o => !o.BlackHole))
        {
            try
            {
                item.FullPath = LocateFolderPath(item.RelativePath);
            }
            catch (Exception e)
            {
                _log.Error(item.RelativePath);
                _log.Error(e);
            }
        }

        // Save changes
        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");

        _log.Info("Done searching for moved series");
    }

    /// <summary>
    /// Only direct subfolders of the library root become series; the quick check looks through all
    /// nested files, so a folder whose comics sit in subfolders still counts.
    /// </summary>
    internal override void SearchNew(string libraryFolderPath)
    {
        _log.Info("Searching for new series and issues");

        // Iterate throgh all folders in library
        foreach (var seriesFolderPath in Directory.GetDirectories(libraryFolderPath))
        {
            // Quick check - include only folders that contain a comic
            _log.Info($"Performing a quick check of {seriesFolderPath}");
            if (!Directory.GetFiles(seriesFolderPath, "*.*", SearchOption.AllDirectories).Any(IsEcomic))
            {
                _log.Info($"{seriesFolderPath} does not contain any comic file");
                continue;
            }

            // Create the .keep file to keep folder permanently on the Context
            var seriesId = EnsureKeyFile(seriesFolderPath);

            // Generate relative folder path
            var relativeFolderPath = GenerateRelativePath(seriesFolderPath);

            // Check for existing series
            var series = _context.Series.FirstOrDefault(o => (o.Id == seriesId) || (o.RelativePath == relativeFolderPath) || (o.FullPath == seriesFolderPath));

            #region Create new Series if it doesn't exist

            // A series is treated as known when its key-file id, relative path or full path
            // matches, so a moved or renamed folder with its key file is not added twice.
            if (series is null)
            {
                _log.Info($"Adding {seriesFolderPath}");

                // Attempt to derive year from name
                var matches = _folderNameParseRegexs.Select(o => o.Match(Path.GetFileName(seriesFolderPath).Replace("_", " "))).Where(o => o.Success).OrderByDescending(o => o.Groups.Count);
                // The first folder pattern accepts any single-line name, so a match is present;
                // "Lantern_(2019)" becomes "Lantern (2019)", the year pattern wins on group count,
                // giving Title "Lantern" and Year 2019, while "Lantern" alone leaves the year
                // group empty and Year unset.
                var match = matches.FirstOrDefault()!;

                // Create resource based in folder info
                series = new()
                {
                    FullPath = seriesFolderPath,
                    RelativePath = relativeFolderPath,
                    Title = Convert.ToString(match.Groups["seriesname"].Value).Trim(),
                };

                if (int.TryParse(match.Groups["year"].Value, out int year))
                    series.Year = year;

                var di = new DirectoryInfo(series.FullPath);
                series.LastUpdate = di.LastWriteTime;

                _context.Series.Add(series);

                // Save changes
                _log.Info("Saving changes");
                // Saved per new series so the assigned Id is available to the following
                // EnsureKeyFile call.
                _context.Save();
                _log.Info("Done saving changes");
            }

            #endregion Create new Series if it doesn't exist

            EnsureKeyFile(seriesFolderPath, series.Id);
        }

        _log.Info("Done searching for new series and issues");
    }

    /// <summary>
    /// Works on a snapshot from ToArray so series can be removed while iterating; the black hole is
    /// kept whenever its folder exists, even if it lies outside the current libraries.
    /// </summary>
    protected override void RemoveMissing()
    {
        _log.Info("Removing missing series and issues");

        // Iterate through existing series
        foreach (var series in _context.Series.ToArray())
        {
            // Keep the blackhole if exists
            if ((series.FullPath == _blackHoleFolderPath) && Helpers.FileHelpers.DirectoryExists(series.FullPath))
                continue;

            // Remove series without any content
            if (String.IsNullOrEmpty(series.FullPath) || !InCurrentLibraries(series.FullPath) || !Helpers.FileHelpers.DirectoryExists(series.FullPath))
            {
                _log.Info($"Removing Series { series.RelativePath }");

                // Check for cache directory
                _log.Info("Deleting Cache");
                // A removed series' cache folder under CacheRootFolderPath is deleted with it, so
                // previews do not outlive their series.
                if (Helpers.FileHelpers.DirectoryExists(Path.Combine(CacheRootFolderPath, series.Id.ToString())))
                    Directory.Delete(Path.Combine(CacheRootFolderPath, series.Id.ToString()), true);

                // Remove series from local index
                _log.Info($"Removing from index");
                _context.Series.Remove(series);
            }
        }

        // Save changes
        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");

        _log.Info("Done removing missing series and issues");
    }

    /// <summary>
    /// A series is dropped when another record with a different id has the same FullPath; otherwise
    /// its issues are checked the same way within that series only.
    /// </summary>
    protected override void RemoveDuplicates()
    {
        foreach (var series in _context.Series.ToArray())
        {
            if (_context.Series.Any(o => (o.FullPath == series.FullPath) && (o.Id != series.Id)))
            {
                _log.Info($"Removing duplicate series { series.RelativePath }");

                // Check for cache directory
                _log.Info("Deleting cache");
                if (Helpers.FileHelpers.DirectoryExists(Path.Combine(CacheRootFolderPath, series.Id.ToString())))
                    Directory.Delete(Path.Combine(CacheRootFolderPath, series.Id.ToString()), true);

                // Remove series from local index
                _log.Info($"Removing from index");
                _context.Series.Remove(series);
            }
            else
            {
                foreach (var issue in series.ContentItems.ToArray())
                {
                    if (series.ContentItems.Any(o => (o.FullPath == issue.FullPath) && (o.Id != issue.Id)))
                    {
                        _log.Info($"Removing duplicate issue { issue.RelativePath }");
                        _context.Series.FindById(series.Id).ContentItems.Remove(issue);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ids are copied to a list first, and each series is inspected in its own try block, so one
    /// failing series is logged and broadcast without stopping the others.
    /// </summary>
    public override async Task Inspect(bool forceMetadataInspection = false, bool forceContentInspection = false)
    {
        // Inspect series
        foreach (var id in _context.Series.Select(o => o.Id).ToList())
        {
            try
            {
                var inspectStart = DateTimeOffset.Now;

                _log.Info($"Inspecting {id}");
                await Inspect(id, forceMetadataInspection, forceContentInspection);
                _log.Info($"Done inspecting; took {DateTimeOffset.Now.Subtract(inspectStart).TotalMilliseconds.ToString("###,###,##0")} ms");
            }
            catch (Exception e)
            {
                _log.Error(e, $"When inspecting {id}");
                _messageService.Broadcast(e, $"When inspecting {id}");
            }
        }
    }

    /// <summary>
    /// Per-series inspection: sync issue records with files, update caches and previews, scrape
    /// ComicVine when due, convert PDF and solid archives, then compute placement and save.
    /// </summary>
    public override async Task Inspect(string id, bool forceMetadataInspection = false, bool forceContentInspection = false)
    {
        var series = _context.Series.FindById(id);
        var di = new DirectoryInfo(series.FullPath);
        // LastUpdate becomes the newest write time among all comic files at any depth, read as
        // UTC.
        var fs = di.EnumerateFileSystemInfos("*.*", SearchOption.AllDirectories).Where(o => IsEcomic(o.Name));
        if (fs.Any())
            // Update the most recent file date
            series.LastUpdate = fs.OrderByDescending(o => o.LastWriteTimeUtc).Select(o => o.LastWriteTimeUtc).FirstOrDefault();
        else // We set the LastUpdate to DateTimeOffset.MinValue. This is done to prevent the item showing up on the Latest Additions pane while it doesn't have any comic
            series.LastUpdate = DateTimeOffset.MinValue;

        // Look for each comic
        foreach (var issuePath in Directory.EnumerateFiles(series.FullPath, "*.*", SearchOption.AllDirectories).Where(IsEcomic))
        {
            // Issues are matched to existing records by relative path, ignoring case, so changing
            // only the letter case of a file name keeps its record.
            var relativeIssuePath = GenerateRelativePath(issuePath);

            // Check for issue existence
            var issue = series.ContentItems.Where(a => a.RelativePath.Equals(relativeIssuePath, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();

            // Check for issue existence and create
            if (issue is null)
            {
                _log.Info($"Found new issue {issuePath}");

                issue = new();
                series.ContentItems.Add(issue);
            }

            // File info
            var fi = new FileInfo(issuePath);

            // Fill the issue
            issue.FullPath = issuePath;
            // Path, date and size are refreshed for every found file, not only new ones.
            issue.RelativePath = relativeIssuePath;
            issue.LastUpdate = fi.LastWriteTime;
            issue.MainFileSize = fi.Length;
        }

        // Figure out missing issues
        foreach (var item in series.ContentItems.ToList())
            if (!File.Exists(item.FullPath))
                series.ContentItems.Remove(item);

        // Some info
        var seriesFolderName = series.FolderName;
        // Records whose files no longer exist were removed just above, so everything after this
        // point works only on issues present on disk.
        var seriesFolderPath = series.FullPath;

        // Check for cache directory
        var cacheFolderPath = Path.Combine(CacheRootFolderPath, series.Id.ToString());
        if (!Helpers.FileHelpers.DirectoryExists(cacheFolderPath))
        {
            _log.Info("Cache folder does not exist, creating");
            Directory.CreateDirectory(cacheFolderPath);
        }

        // The black hole never links to ComicVine; its ComicVine fields are cleared on every
        // inspection.
        if (series.BlackHole)
        {
            series.ComicVineId = 0;
            series.ComicVineApiUrl = null;
            series.ComicVineIssueCount = 0;
            series.ComicVinePageUrl = null;
        }

        #region Series ComicVine Scraper

        // Series metadata is refreshed only when the series reports it is due or the caller forces
        // it; LastMetadataScan is stamped at the end even if no ComicVine volume was found.
        if (series.ShouldScanMetadata || forceMetadataInspection)
        {
            #region Preview Image

            var seriesPreviewImagepath = Path.Combine(cacheFolderPath, "_preview.jpg");

            if (!series.BlackHole)
            {
                _log.Info($"Generating series preview images");

                // Only files directly in the series folder whose extension starts with ".cb" are
                // tried, sorted by name, so a series with issues only in subfolders gets no new
                // preview here.
                var firstIssuePath = Directory.GetFiles(seriesFolderPath, "*.cb*").OrderBy(f => f).FirstOrDefault();
                if (!String.IsNullOrEmpty(firstIssuePath))
                {
                    using (var archive = ArchiveFactory.OpenArchive(firstIssuePath))
                    {
                        var issuePreviewImagePath = Path.GetTempFileName();
                        // The first image entry by name is taken as the cover; entries whose key
                        // contains "DS_Store" are skipped because they are not pages.
                        var firsIssuePage = archive.Entries.Where(a => !a.Key!.Contains("DS_Store", StringComparison.InvariantCultureIgnoreCase) && IsImage(a.Key!)).OrderBy(a => a.Key!).FirstOrDefault();
                        if (firsIssuePage is null)
                        {
                            _log.Error($"'{firstIssuePath}' non contiene immagini.");
                            File.Delete(issuePreviewImagePath);
                        }
                        else
                        {
                            // Extract first issue page
                            firsIssuePage.WriteToFile(issuePreviewImagePath);

                            // Shrink it down and save to series cache folder
                            ImageHelper.ResizeAndSaveAsJpg(issuePreviewImagePath, seriesPreviewImagepath);

                            // Remove temp preview
                            File.Delete(issuePreviewImagePath);
                        }
                    }
                }

                _log.Info($"Done generating series preview images");
            }
            else
                ImageHelper.ResizeAndSaveAsJpg("Resources/blackhole.jpg", seriesPreviewImagepath);

            // Stripping the configured cache root and surrounding backslashes leaves a path
            // relative to the cache folder.
            series.PreviewImageRelativePath = seriesPreviewImagepath.Replace(_configurationService.Configuration.Paths.CacheFolderPath, String.Empty).Trim('\\');

            #endregion Preview Image

            #region ComicVine - Search for our series

            // With no stored ComicVineId the title is searched; an existing id is only re-queried
            // when metadata inspection is forced, so a linked series is not looked up again on
            // normal runs.
            if (!series.BlackHole && !series.IgnoreScraping)
            {
                ComicVineVolume? volume = null;

                // Search for either an IdComicVine provided by info.json or the series Title
                if (series.ComicVineId is null)
                {
                    _log.Info($"It appears we don't have a ComicVineId for series, searching");
                    try
                    {
                        volume = await _comicVineService.SearchVolumeByName(series.Title);
                    }
                    catch (Exception e)
                    {
                        _log.Error(e);
                    }
                }
                else if (forceMetadataInspection)
                {
                    _log.Info("We have a ComicVineId for series, refreshing info");
                    try
                    {
                        volume = await _comicVineService.GetVolumeById(series.ComicVineId.Value);
                    }
                    catch (Exception e)
                    {
                        _log.Error(e);
                    }
                }

                // Fill our series info
                if (volume is not null)
                {
                    _log.Info($"Found a ComicVineVolume");
                    series.ComicVineId = volume.id;
                    series.Title = volume.name;
                    // An empty start_year is stored as year 0 rather than left unchanged.
                    series.Year = String.IsNullOrEmpty(volume.start_year) ? 0 : Convert.ToInt32(volume.start_year);
                    series.Description = volume.description;
                    series.ComicVineApiUrl = volume.api_detail_url;
                    series.ComicVinePageUrl = volume.site_detail_url;
                    series.ComicVineIssueCount = volume.count_of_issues;
                }
                else
                    _log.Warn($"No ComicVineVolume returned");
            }

            #endregion ComicVine - Search for our series
            series.LastMetadataScan = DateTimeOffset.Now;
        }

        #endregion Series ComicVine Scraper

        #region Save series

        // Save changes
        _log.Info("Saving changes");
        // Series data is saved before the issue loop so it persists even when issue processing
        // later throws.
        _context.Save();
        _log.Info("Done saving changes");

        #endregion Save series

        #region Issues ComicVine scrapper

        // Each issue has its own try block; a failing issue is logged and broadcast and the loop
        // moves on to the next.
        foreach (var issue in series.ContentItems)
            try
            {
                #region Conversions

                #region PDF - Convert to CBZ (Temporal)
                // The extension test is case-sensitive, so only lowercase ".pdf" files are
                // converted.
                if (Path.GetExtension(issue.FullPath) is ".pdf")
                {
                    var counter = 0;
                    // Builds a CBZ next to the PDF from the images embedded in its pages, then
                    // deletes the PDF and points the issue at the new file.
                    using (var cbzArchive = ZipArchive.CreateArchive())
                    {
                        var originalPdfPath = issue.FullPath;
                        var cbzFullPath = Path.ChangeExtension(originalPdfPath, ".cbz");
                        using (PdfDocument pdf = PdfReader.Open(issue.FullPath))
                        {
                            // Itera atraves de todo el PDF
                            foreach (PdfPage page in pdf.Pages)
                            {
                                // Pregunta si la pagina tiene imágenes
                                PdfDictionary? xobjects = page.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/XObject");
                                if (xobjects != null)
                                {
                                    // Itera atraves de los elementos de la página
                                    foreach (PdfItem item in xobjects.Elements.Values)
                                    {
                                        // Only XObjects that resolve to a dictionary with Subtype
                                        // /Image are considered; forms and other objects on the
                                        // page are ignored.
                                        if (item is PdfSharp.Pdf.Advanced.PdfReference reference &&
                                            reference.Value is PdfDictionary image &&
                                            image.Elements.GetString("/Subtype") == "/Image")
                                        {
                                            // Only /DCTDecode streams are kept because their raw
                                            // bytes are already a JPEG file; other image encodings
                                            // would need decoding and are dropped.
                                            string filter = image.Elements.GetName("/Filter");

                                            // Keep only JPEG encoded images
                                            if (filter is "/DCTDecode")
                                            {
                                                var imageBytes = image.Stream.Value!;
                                                var stream = new MemoryStream(imageBytes);
                                                // Entries are named by a running counter across the
                                                // whole document, such as 0000.jpg and 0001.jpg, so
                                                // page order is kept when sorted by name.
                                                cbzArchive.AddEntry($"{counter++:0000}.jpg", stream, true);
                                            }
                                        }
                                    }
                                }
                            }

                            cbzArchive.SaveTo(cbzFullPath, new ZipWriterOptions(CompressionType.Deflate));
                            cbzArchive.Dispose();
                            File.Delete(issue.FullPath);
                            issue.FullPath = cbzFullPath;
                            issue.RelativePath = GenerateRelativePath(cbzFullPath);
                        }
                    }
                }
                #endregion

                // Page count is taken from image entries before any solid conversion; later code
                // reopens the file by path because this archive may be disposed and replaced.
                using (var archive = ArchiveFactory.OpenArchive(issue.FullPath))
                {
                    issue.Length = archive.Entries.Count(a => !a.Key!.Contains("DS_Store", StringComparison.InvariantCultureIgnoreCase) && IsImage(a.Key!));
                    if (archive.IsSolid)
                    {
                        #region Convert to non-solid CBZ

                        _log.Info("Converting from solid to normal archive");

                        // Solid archives are unpacked to a unique temp folder and repacked as a
                        // Deflate zip, because pages of a solid archive cannot be read one at a
                        // time efficiently.
                        var backupPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

                        // For "Lantern 012.cbr" the new archive is first written as "Lantern
                        // 012.correct.cbz" and moved to "Lantern 012.cbz" only after the original
                        // is deleted.
                        var tempCbzFilePath = Path.ChangeExtension(issue.FullPath, ".correct.cbz");
                        var cbzFilePath = Path.ChangeExtension(issue.FullPath, ".cbz");

                        var reader = archive.ExtractAllEntries();
                        Directory.CreateDirectory(backupPath);
                        reader.WriteAllToDirectory(backupPath);

                        using (var stream = File.OpenWrite(tempCbzFilePath))
                        using (var writer = WriterFactory.OpenWriter(stream, ArchiveType.Zip, new WriterOptions(CompressionType.Deflate)))
                            writer.WriteAll(backupPath, "*", SearchOption.AllDirectories);

                        Directory.Delete(backupPath, true);

                        // The archive must be released before its file can be deleted.
                        archive.Dispose();
                        File.Delete(issue.FullPath);
                        File.Move(tempCbzFilePath, cbzFilePath);
                        issue.FullPath = cbzFilePath;
                        issue.RelativePath = GenerateRelativePath(cbzFilePath);

                        _log.Info("Done converting from solid to normal archive");

                        #endregion
                    }

                    // Update issue
                    issue.LastUpdate = File.GetLastWriteTime(issue.FullPath);

                    // Check if we need to scrap this issue
                    if (issue.ShouldScanMetadata || forceMetadataInspection)
                    {
                        #region Filename Match

                        // Attempt to derive number from name
                        _log.Info($"Trying to guess informations about {issue.RelativePath}");
                        // Each value stays 0 when its group is missing or not numeric, since
                        // Convert.ToInt32 on an empty group value throws and the error is only
                        // logged.
                        var number = 0;
                        var volume = 0;
                        var year = 0;
                        var month = 0;
                        var newSeriesName = string.Empty;

                        // Strip the path
                        var seriesAndIssues = _fileNameParseRegexs.Select(o => o.Match(Path.GetFileNameWithoutExtension(issue.FullPath).Replace("_", " "))).Where(o => o.Success).OrderByDescending(o => o.Groups.Count);
                        // Underscores are read as spaces before matching, and the last pattern
                        // accepts any single-line name, so normally a match exists.
                        var seriesAndIssue = seriesAndIssues.FirstOrDefault()!;

                        // Fill the issue with all available info

                        if (seriesAndIssue is not null)
                        {
                            // In the black hole the series name comes from the file name, so
                            // downloaded issues can be proposed for the right series; in a normal
                            // series the series title is kept.
                            try { newSeriesName = series.BlackHole ? Convert.ToString(seriesAndIssue.Groups["seriesname"].Value).Trim() : series.Title; } catch (Exception e) { _log.Error(e); }            // Force the book to go to appropriate series
                            try { volume = Convert.ToInt32(seriesAndIssue.Groups["volume"].Value); } catch (Exception e) { _log.Info(e); }
                            try { number = Convert.ToInt32(seriesAndIssue.Groups["issue"].Value); } catch (Exception e) { _log.Info(e); }
                            try { year = Convert.ToInt32(seriesAndIssue.Groups["year"].Value); } catch (Exception e) { _log.Info(e); }
                            try { month = Convert.ToInt32(seriesAndIssue.Groups["month"].Value); } catch (Exception e) { _log.Info(e); }
                        }
                        else
                            _log.Warn($"No match for {Path.GetFileNameWithoutExtension(issue.FullPath)}");

                        // The parsed values overwrite Number, Volume, Year and Month on the issue
                        // below, so stale ComicVine data for those fields is replaced before the
                        // lookup.
                        _log.Info($"{issue.RelativePath} seems to be volume {volume} number {number}, published {year}/{month}");

                        #endregion

                        #region ComicVine - Search for our issue

                        // Check for cache directory
                        var issueCacheFolderPath = Path.Combine(cacheFolderPath, issue.Id.ToString());
                        // Each issue gets its own cache subfolder inside the series cache folder
                        // to hold its preview.
                        if (!Helpers.FileHelpers.DirectoryExists(issueCacheFolderPath))
                        {
                            _log.Info("Cache folder does not exist, creating");
                            Directory.CreateDirectory(issueCacheFolderPath);
                        }

                        // Fill the resource
                        issue.Number = number;
                        // Number is set from the parsed value, which is 0 when no issue number was
                        // found.
                        issue.Volume = volume;
                        issue.Year = year;
                        issue.Month = month;
                        issue.ProposedSeriesTitle = newSeriesName;

                        // Set archive length (issue pages)
                        using (var archiveLength = ArchiveFactory.OpenArchive(issue.FullPath))
                            issue.Length = archiveLength.Entries.Count(a => !a.Key!.Contains("DS_Store", StringComparison.InvariantCultureIgnoreCase) && IsImage(a.Key!));

                        // An issue is only looked up on ComicVine when its series is linked,
                        // because the search is by volume id and number.
                        if (series.ComicVineId.HasValue)
                            if (issue.Number.HasValue)
                            {
                                ComicVineIssue? comicVineIssue = null;

                                // Search for either an ComicVineId provided by info.json or the CVI
                                if (issue.ComicVineId is null)
                                {
                                    // Without an id the issue is searched by series volume id and
                                    // number; with an id it is refreshed only when metadata
                                    // inspection is forced.
                                    _log.Info($"It appears we don't have a ComicVineId for issue, searching");
                                    try { comicVineIssue = await _comicVineService.GetIssueByVolumeIdAndNumber(series.ComicVineId.Value, issue.Number.Value); }
                                    catch (Exception e)
                                    {
                                        _log.Error(e);
                                    }
                                }
                                else if (forceMetadataInspection)
                                {
                                    _log.Info("We have a ComicVineId for issue, refreshing info");
                                    try { comicVineIssue = await _comicVineService.GetIssueById(issue.ComicVineId.Value); }
                                    catch (Exception e)
                                    {
                                        _log.Error(e);
                                    }
                                }

                                // A non-empty store date replaces the year and month taken from
                                // the file name.
                                if (comicVineIssue is not null)
                                {
                                    _log.Info($"Found a ComicVineIssue");
                                    issue.ComicVineId = comicVineIssue.id;
                                    issue.Title = comicVineIssue.name;
                                    issue.ComicVineApiUrl = comicVineIssue.api_detail_url;
                                    issue.ComicVinePageUrl = comicVineIssue.site_detail_url;

                                    DateTimeOffset storeDate;
                                    if (!String.IsNullOrEmpty(comicVineIssue.store_date))
                                    {
                                        storeDate = DateTimeOffset.Parse(comicVineIssue.store_date);
                                        issue.Year = storeDate.Year;
                                        issue.Month = storeDate.Month;
                                    }
                                }
                                else
                                    _log.Warn($"No ComicVineIssue returned");

                                comicVineIssue = null;
                            }

                        #endregion ComicVine - Search for our issue


                        #region Generate issue preview image
                        _log.Info($"Generating issue preview images");

                        var issuePreviewImagepath = Path.Combine(issueCacheFolderPath, "_preview.jpg");

                        // Previews are only made from non-solid archives; the issue's previous
                        // preview path is kept otherwise.
                        using (var archive2 = ArchiveFactory.OpenArchive(issue.FullPath))
                        {
                            var tempPath = Path.GetTempFileName();
                            if (!archive2.IsSolid)
                            {
                                var firsIssuePage = archive2.Entries.Where(a => !a.Key!.Contains("DS_Store", StringComparison.InvariantCultureIgnoreCase) && IsImage(a.Key!)).OrderBy(a => a.Key!).FirstOrDefault();
                                // An archive without images skips the rest of this issue, so its
                                // preview path and LastMetadataScan are left unchanged.
                                if (firsIssuePage is null)
                                {
                                    _log.Error($"'{issue.FullPath}' non contiene immagini.");
                                    File.Delete(tempPath);
                                    continue;
                                }

                                // Extract first issue page
                                firsIssuePage.WriteToFile(tempPath);

                                // Shrink it down and save as preview
                                ImageHelper.ResizeAndSaveAsJpg(tempPath, issuePreviewImagepath);

                                // Remove temp preview
                                File.Delete(tempPath);
                            }
                        }

                        _log.Info($"Done generating issue preview images");

                        // Stored relative to the cache root, the same way as the series preview
                        // path.
                        issue.PreviewImageRelativePath = issuePreviewImagepath.Replace(_configurationService.Configuration.Paths.CacheFolderPath, String.Empty).Trim('\\');

                        #endregion

                        issue.LastMetadataScan = DateTimeOffset.Now;
                    }
                }

                #endregion
            }
            catch (Exception e)
            {
                _log.Error(e, $"When inspecting {issue.FullPath}");
                _messageService.Broadcast(e, $"When inspecting {issue.FullPath}");
            }
        #endregion

        #region Check placements

        // Placement is computed after all metadata is filled, because the naming templates read
        // the scraped fields.
        CheckSeriesPlacement(series);
        CheckIssuesPlacement(series);

        #endregion

        #region Save all

        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");

        #endregion
    }

    #region Check placements

    /// <summary>
    /// Renders the configured series naming template against the series and flags it when the
    /// result differs from the current folder name, ignoring case; the black hole is never flagged.
    /// </summary>
    public void CheckSeriesPlacement(Series series)
    {
        _log.Info("Checking series placement");

        try
        {
            // Apply placement
            var template = Handlebars.Compile(_configurationService.Configuration.Maintenance.ComicSeriesNaming.Linearize());
            // The template is rendered once more for ProposedFolderName, so a misplaced series
            // always carries the name it should have.
            series.PotentiallyMisplaced = !series.BlackHole && !(series.FolderName.Equals(template(series).FileNameSafe(), StringComparison.CurrentCultureIgnoreCase));
            if (series.PotentiallyMisplaced)
                series.ProposedFolderName = template(series).FileNameSafe();
        }
        catch (Exception e)
        {
            _log.Error(e);
            // Template or rendering errors are logged and broadcast instead of thrown, so Inspect
            // still saves the rest of its results.
            _messageService.Broadcast(e, "");
        }

        _log.Info("Done checking series placement");
    }

    /// <summary>
    /// For each issue, decides whether it belongs to another series and whether its file name
    /// matches the issue naming template.
    /// </summary>
    public void CheckIssuesPlacement(Series series)
    {
        _log.Info("Checking issues placement");

        try
        {
            // Apply placement
            var template = Handlebars.Compile(_configurationService.Configuration.Maintenance.ComicIssueNaming.Linearize());
            // One failing issue ends the loop for the remaining issues, since the try block wraps
            // the whole loop.
            foreach (var issue in series.ContentItems)
            {
                // Check proposed series
                var seriesTitleSlug = (issue.ProposedSeriesTitle ?? series.Title).Slug();
                // An issue in the black hole is always treated as belonging elsewhere; otherwise
                // the slug of its proposed title is compared with the series slug.
                var potentiallyMisplacedSeries = series.BlackHole || seriesTitleSlug != series.TitleSlug;

                // Check proposed name
                var currentFileName = issue.FileName;
                // The file name check is case-sensitive, unlike the series folder check.
                var potentiallyMisplacedName = currentFileName != template(issue).FileNameSafe();

                issue.PotentiallyMisplaced = potentiallyMisplacedSeries || potentiallyMisplacedName;
                issue.ProposedFileName = template(issue).FileNameSafe();

                // Try getting a proposed series
                if (potentiallyMisplacedSeries)
                {
                    // The first series with the same title slug becomes the target; when none
                    // exists the issue is marked as potentially needing a new series.
                    var proposedSeries = _context.Series.Where(o => o.TitleSlug == seriesTitleSlug).FirstOrDefault();
                    issue.ProposedSeriesId = proposedSeries?.Id;
                    issue.PotentiallyNewSeries = (issue.ProposedSeriesId == null);

                    // If the item will be placed in another series, recalculate the placement
                    issue.ProposedFileName = template(issue).FileNameSafe();
                }
                else
                {
                    // When the issue is in the right series, earlier proposals are cleared so they
                    // do not linger after a rename or rescrape.
                    issue.ProposedSeriesId = null;
                    issue.ProposedSeriesTitle = null;
                    issue.PotentiallyNewSeries = false;
                }
            }
        }
        catch (Exception e)
        {
            _log.Error(e);
            _messageService.Broadcast(e, "");
        }

        _log.Info("Done checking issues placement");
    }
    #endregion

    /// <summary>
    /// Comic files are never moved automatically; placement is only proposed.
    /// </summary>
    protected override void ReorgFiles() { }

    protected override void ReorgFiles(string id) { }

    /// <summary>
    /// Refreshes the GetComics index once, then collects proposals only for series that are
    /// monitored, outside the black hole and linked to ComicVine.
    /// </summary>
    protected override async Task SearchProposedDownloads()
    {
        #region Update indexer using GetComics sitemaps

        _log.Info($"Updating GetComics indexer cache");

        await _getComicsService.UpdateIndex();
        #endregion

        #region Match possible downloads for series
        // Check every series for proposed downloads
        foreach (var series in _context.Series.Where(o => o.Monitor && !o.BlackHole && o.ComicVineId.HasValue).ToList())
        {
            // GetComics
            _log.Info($"Searching possible matches in GetComics");
            try
            {
                var newGetComicsProposedDownloads = new List<ProposedDownload>();
                newGetComicsProposedDownloads.AddRange(_getComicsService.ProcessSeries(series));

                // Changes are saved after each series, so proposals already found are kept when a
                // later series fails.
                _context.ProposedDownloads.AddRange(newGetComicsProposedDownloads);
            }
            catch (Exception e)
            {
                _log.Error(e, $"Series.Id={series.Id}");
            }

            // Save changes
            _log.Info("Saving changes");
            _context.Save();
            _log.Info("Done saving changes");
        }
        #endregion
    }

    protected override async Task DownloadDirectDownloads()
    {
        _log.Info("Looking for direct downloads.");
        // Picks proposals that are not hidden, not yet downloaded and have a direct URL.
        var downloadables = _context.ProposedDownloads.Where(o => !o.Hidden && !o.DirectDownloadDownloaded && !String.IsNullOrEmpty(o.DirectDownloadUrl)).ToList();
        _log.Info($"Found {downloadables.Count} direct downloads.");

        var httpClient = new HttpClient();

        foreach (var downloadable in downloadables)
        {
            try
            {
                _log.Info($"Working on '{downloadable.DirectDownloadUrl}'.");
                using var contentStream = await httpClient.GetStreamAsync(downloadable.DirectDownloadUrl);

                // The file name is the last URL segment, unescaped and made file-safe, so
                // ".../Lantern%20012.cbz" is saved as "Lantern 012.cbz" in the black hole folder.
                var fileName = Helpers.StringHelper.FileNameSafe(Uri.UnescapeDataString(Path.GetFileName(downloadable.DirectDownloadUrl)!));
                var filePath = Path.Combine(_configurationService.Configuration.Paths.ComicLibraryBlackHoleFolderPath, fileName);

                // Write file
                using (var fileStream = File.OpenWrite(filePath))
                {
                    await contentStream.CopyToAsync(fileStream);
                    contentStream.Close();
                    // Both streams are closed before the archive test so the finished file can be
                    // opened.
                    fileStream.Close();

                    // Test file
                    using (var archive = ArchiveFactory.OpenArchive(filePath))
                    {
                        // Update directory
                        downloadable.DirectDownloadDownloaded = true;
                        // The proposal is marked downloaded only after the file opens as an
                        // archive; when opening throws, the flag stays false and the URL is tried
                        // again on a later run.
                        downloadable.DirectDownloadFileName = fileName;
                        _log.Info($"Downloaded '{downloadable.DirectDownloadUrl}' as '{fileName}'.");

                        // Save changes
                        _log.Info("Saving changes");
                        _context.Save();
                        _log.Info("Done saving changes");
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        httpClient.Dispose();
    }

    #region Other Library Functions
    /// <summary>
    /// Adds a manual download proposal for the comic library; its UniqueId is the Base64 of the
    /// URL, so the same URL always produces the same id.
    /// </summary>
    public override void AddDirectDownload(string downloadUrl, string imageUrl, string title)
    {
        var proposedDownload = new ProposedDownload()
        {
            DirectDownloadDownloaded = false,
            DirectDownloadUrl = downloadUrl,
            ImageLink = imageUrl,
            Title = title,
            LibraryName = "ComicLibrary",
            UniqueId = Helpers.StringHelper.Base64Encode(downloadUrl),
        };

        this._context.ProposedDownloads.Add(proposedDownload);
        this._context.Save();
    }
    #endregion

    /// <summary>
    /// Maps every device of every profile to the files to copy: issues of series that list the
    /// device, skipping issues its profile has read to the last page unless the device publishes
    /// read items.
    /// </summary>
    protected override Dictionary<Device, List<string>> GetDevicesToSync()
    {
        // Each issue contributes every file in its folder whose name starts with the issue's base
        // name, so "Lantern 012*.*" also picks up "Lantern 012.json" and "Lantern 0120.cbz".
        return _context.Profiles.SelectMany(p => p.Devices).ToDictionary(o => o, o => _context.Series.Where(s => s.ToDevices.Contains(o.Id)).SelectMany(s => s.ContentItems).Where(e => o.PublishReadElements || !e.ProfileRelations.Any(p => (p.ProfileId == o.Parent.Id) && (p.Progress >= e.Length))).SelectMany(e => Directory.EnumerateFiles(e.FolderPath, Path.GetFileNameWithoutExtension(e.FileName) + "*.*", SearchOption.TopDirectoryOnly)).ToList());
    }

    /// <summary>
    /// Removes reading caches created more than seven days ago for every issue.
    /// </summary>
    internal override void ClearVolatileCache()
    {
        ClearIssueCache(null, DateTimeOffset.UtcNow.AddDays(-7));
    }

    /// <summary>
    /// Returns the path of a cached page image for reading, starting a background extraction of the
    /// whole issue when its cache folder does not exist yet.
    /// </summary>
    internal string EnsureIssueCache(Issue issue, int pageNumber = 1, bool thumbnail = false)
    {
        if (!Helpers.FileHelpers.FileExists(issue.FullPath))
            throw new FileNotFoundException($"Archive at {issue.FullPath} does not exist, aborting");

        // Check for cache directory
        var cacheFolderPath = Path.Combine(_issuesCachePath, issue.Id.ToString());
        // pageNumber is 1-based while cached files are 0-based, so page 1 maps to file "0" and its
        // thumbnail to "0_thumbnail".
        var requestedImagePath = Path.Combine(cacheFolderPath, $"{pageNumber - 1}") + (thumbnail ? "_thumbnail" : String.Empty);

        // One request at a time checks and creates the folder, so only one extraction starts.
        lock (_issuesCacheLock)
        if (!Directory.Exists(cacheFolderPath))
        {
            // Create directory. Do not use Helpers.FileHelpers.DirectoryExists()
            Directory.CreateDirectory(cacheFolderPath);
            
            // Extraction runs in the background and the caller waits below for the requested file;
            // if extraction fails the folder remains and the issue is not extracted again until
            // ClearIssueCache removes it.
            Task.Run(async () =>
            {
                // Extract all 
                using (var archive = ArchiveFactory.OpenArchive(issue.FullPath))
                {
                    _log.Info($"Archive at {issue.FullPath} opened");
                    if (!archive.IsSolid)
                    {
                        // Only image entries are extracted, sorted by name, which defines the page
                        // order used by the file indexes.
                        var items = archive.Entries.Where(a => IsImage(a.Key!)).OrderBy(a => a.Key!).ToList();

                        // This reorder the extraction of all pages to start (and where we need to complete should run out first)
                        var indexes = Enumerable.Range(0, items.Count).ToList();
                        // Puts the requested page first, then the following pages, then the
                        // earlier pages backwards; with 5 pages and pageNumber 3 the order is 2,
                        // 3, 4, 1, 0, and an out-of-range page gives 4, 3, 2, 1, 0.
                        indexes = indexes.SkipWhile(a => a != pageNumber - 1).Union(indexes.TakeWhile(a => a != pageNumber - 1).Reverse()).ToList();

                        foreach (var index in indexes.AsParallel())
                        {
                            _log.Info($"Extracting page {index}");
                            var item = items[index];
                            var partPath = Path.Combine(cacheFolderPath, $"{index}");

                            // Extract selected page
                            using (var stream = File.OpenWrite(partPath))
                                item.WriteTo(stream);

                            // Create thumbail
                            ImageHelper.ResizeAndSaveAsJpg(partPath, partPath + "_thumbnail", 300);
                            _log.Info($"Extracted page {pageNumber} filename is {item.Key!}");
                        }
                    }
                }
            });
        }

        // Retries up to 10 times, 200 ms apart, until the page file exists and can be opened;
        // File.OpenWrite shares nothing, so a page still being written also fails and is retried.
        // After the last try the IOException reaches the caller.
        var returnValue = Policy.Handle<IOException>().WaitAndRetry(10, retryAttempt => TimeSpan.FromMilliseconds(200)).Execute(() =>
        {
            using (File.OpenRead(requestedImagePath))
            {
                return requestedImagePath;
            }
        });

        return returnValue;
    }

    // Deletes issue cached pages from _issuesCachePath
    internal void ClearIssueCache(string? issueId, DateTimeOffset? olderThan = null)
    {
        // Does nothing when the page cache root does not exist yet.
        if (!Directory.Exists(this._issuesCachePath))
            return;

        List<string> paths;
        // Without a cutoff the current time is used, so every cache folder created before the call
        // is deleted.
        olderThan = (olderThan == null) ? DateTimeOffset.UtcNow : olderThan;

        if (String.IsNullOrEmpty(issueId))
            paths = Directory.GetDirectories(_issuesCachePath).ToList();
        else
            paths = [Path.Combine(_issuesCachePath, issueId)];

        // With an issue id only that issue's folder is checked; otherwise every issue folder is,
        // and each is removed with its contents when created before the cutoff.
        foreach (var di in paths.Where(o => Directory.Exists(o)).Select(o => new DirectoryInfo(o)))
            if (di.CreationTime < olderThan)
                di.Delete(true);
    }
}
