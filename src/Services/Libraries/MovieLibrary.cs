/*
 * Keeps an index of movies in step with movie folders on disk. It adds folders that hold video,
 * relinks moved entries, drops entries whose files are gone, and refreshes each entry's artwork
 * names, subtitles, size, metadata and stream analysis. Inspection looks movies up on TMDB through
 * TMDbLib, writes a preview image into a per-movie cache folder and an NFO file for KODI beside
 * the video. Reorganization renames a movie's folder and files to "Title (Year)" once both are
 * known. Every step works on the shared context and saves it before returning.
 */
using Alessandria.Extensions;
using Alessandria.Helpers;
using Alessandria.Models;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Movies;
using Alessandria.Models.Context.Profiles;
using Alessandria.Services.MetadataProviders;
using Cloud.Dralenex.Shared.Shared.Helpers;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.Extensions.Hosting;
using System.Xml.Serialization;
using TMDbLib.Client;
using TMDbLib.Objects.Find;
using TMDbLib.Objects.General;
using TMDbLib.Objects.Movies;
using TMDbLib.Objects.Search;
using Movie = Alessandria.Models.Context.Movies.Movie;

namespace Alessandria.Services.Libraries;

/// <summary>
/// Service to get/put properties to. Initialized as a singleton.
/// </summary>
public class MovieLibrary : BaseLibrary<Movie>
{
    private readonly TMDBService _tMDBService;
    /// <summary>
    /// Used by Inspect to analyze the main video file and fill StreamDescriptor.
    /// </summary>
    private readonly MediaConversionService _mediaConversionService;

    /// <summary>
    /// Standard constructor
    /// </summary>
    /// <param name="configurationService"></param>
    /// <param name="context"></param>
    /// <param name="tMDBService"></param>
    /// <param name="mediaConversionService"></param>
    public MovieLibrary(ConfigurationService configurationService,
                        Models.Context.Context context,
                        TMDBService tMDBService,
                        MediaConversionService mediaConversionService,
                        MessageService messageService)
        : base(configurationService, context, messageService)
    {
        _tMDBService = tMDBService;
        _mediaConversionService = mediaConversionService;
    }

    /// <summary>
    /// Recomputes every entry's FullPath from its stored RelativePath through LocateFilePath. A
    /// failure on one movie is logged and the loop goes on, and a single save at the end commits
    /// all entries together.
    /// </summary>
    internal override void SearchMoved()
    {
        _log.Info("Searching for moved movies");
        foreach (Movie item in _context.Movies)
        {
            try
            {
                item.FullPath = LocateFilePath(item.RelativePath);
            }
            catch (Exception e)
            {
                _log.Error(item.RelativePath);
                _log.Error(e);
            }
        }
        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");
        _log.Info("Done searching for moved movies");
    }

    /// <summary>
    /// Treats each immediate subfolder of libraryFolderPath as one movie, with the first video file
    /// found anywhere beneath it as the main file. Subfolders without video are skipped, and files
    /// lying directly in libraryFolderPath are never looked at.
    /// </summary>
    internal override void SearchNew(string libraryFolderPath)
    {
        _log.Info("Searching for new movies");
        //Searh in every folder
        foreach (string folderString in Directory.GetDirectories(libraryFolderPath))
        {
            _log.Info("Inspecting " + folderString);
            //Only if folder contains videos
            string firstVideoFileName = Directory.GetFiles(folderString, "*.*", SearchOption.AllDirectories).FirstOrDefault(a => BaseLibrary.IsVideo(a));
            if (string.IsNullOrEmpty(firstVideoFileName))
            {
                _log.Info($"{folderString} does not contain any video file");
                continue;
            }

            //Ensure movie folder as and ID, if not put one in
            string movieId = EnsureKeyFile(folderString, null);

            //Generate relative movie file name
            string relativeMovieFilePath = GenerateRelativePath(firstVideoFileName);
            // Matching on either the id from the key file or the relative path finds an existing
            // entry even when only one of the two still agrees with the disk, so no second entry
            // is created.
            Movie movie = _context.Movies.FirstOrDefault(o => o.Id == movieId || o.RelativePath == relativeMovieFilePath);

            //In case we don't have the movie in index yet, create it.
            if (movie is null)
            {
                _log.Info("Adding " + folderString);
                movie = new Movie();
                _context.Movies.Add(movie);
                movie.FullPath = firstVideoFileName;
                movie.RelativePath = relativeMovieFilePath;
                // The title starts as the cleaned file name; a later TMDB lookup can overwrite it.
                movie.Title = DeUndergroundName(Path.GetFileNameWithoutExtension(movie.FileName));
                movie.LastUpdate = Directory.GetLastWriteTime(movie.FolderPath);
                _log.Info("Saving changes");
                // Saved straight away, so each new movie is committed before the next folder is
                // inspected.
                _context.Save();
                _log.Info("Done saving changes");
            }

            // The second call passes the entry's own id. That id can differ from movieId when the
            // entry was matched by relative path or has just been created.
            EnsureKeyFile(folderString, movie.Id);
        }
        _log.Info("Done searching for new movies");
    }

    /// <summary>
    /// The loop runs over a copy made by ToArray, so entries can be removed from the context while
    /// iterating. An entry goes when its path is empty, lies outside the current libraries, or
    /// names a missing file. Its cache folder under CacheRootFolderPath is deleted with it, and one
    /// save at the end commits all removals.
    /// </summary>
    protected override void RemoveMissing()
    {
        _log.Info("Removing missing movies");
        foreach (Movie movieMissing in _context.Movies.ToArray())
        {
            if (string.IsNullOrEmpty(movieMissing.FullPath) || !InCurrentLibraries(movieMissing.FullPath) || !File.Exists(movieMissing.FullPath))
            {
                _log.Info("Removing movie " + movieMissing.RelativePath);
                _log.Info("Deleting cache");
                if (FileHelpers.DirectoryExists(Path.Combine(CacheRootFolderPath, movieMissing.Id.ToString()), true))
                {
                    Directory.Delete(Path.Combine(CacheRootFolderPath, movieMissing.Id.ToString()), true);
                }
                _log.Info("Removing from index");
                _context.Movies.Remove(movieMissing);
            }
        }
        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");
        _log.Info("Done removing missing movies");
    }

    protected override void RemoveDuplicates()
    {
        //Don't think this makes much sense anymore
    }

    /// <summary>
    /// Ids are copied to a list first because each single inspection saves the context while the
    /// loop is running. A failing movie is logged and broadcast through the message service, and
    /// the rest are still inspected.
    /// </summary>
    public override async Task Inspect(bool forceMetadataInspection = false, bool forceContentInspection = false)
    {
        foreach (string id in _context.Movies.Select(o => o.Id).ToList())
        {
            try
            {
                DateTimeOffset inspectStart = DateTimeOffset.Now;
                _log.Info("Inspecting " + id);
                await Inspect(id, forceMetadataInspection, forceContentInspection);
                // The custom format rounds to whole milliseconds with group separators, e.g.
                // 12345.6 gives "12,346"; the separator follows the current culture.
                _log.Info("Done inspecting; took " + DateTimeOffset.Now.Subtract(inspectStart).TotalMilliseconds.ToString("###,###,##0") + " ms");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "When inspecting " + id);
                _messageService.Broadcast(ex, "When inspecting " + id);
            }
        }
    }

    /// <summary>
    /// Works in a fixed order. It ensures the cache folder, refreshes the known file names and
    /// size, runs the metadata scan and then the stream scan when due or forced, rewrites the NFO,
    /// and saves once at the end.
    /// </summary>
    public override async Task Inspect(string id, bool forceMetadataInspection = false, bool forceContentInspection = false)
    {
        Movie movie = _context.Movies.FindById(id);
        string cacheFolderPath = Path.Combine(CacheRootFolderPath, movie.Id.ToString());
        if (!FileHelpers.DirectoryExists(cacheFolderPath, true))
        {
            _log.Info("Cache folder does not exist, creating");
            Directory.CreateDirectory(cacheFolderPath);
        }

        //Update known files
        movie.NFOFileName = Path.GetFileName(Directory.EnumerateFiles(movie.FolderPath, "*.nfo", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty);
        // Each pattern matches by name ending, e.g. "Heat (1995)-banner.jpg", and takes the first
        // match. With no match the ?? yields an empty string, which GetFileName returns unchanged,
        // so a missing file is stored as empty rather than null.
        movie.BannerFileName = Path.GetFileName(Directory.EnumerateFiles(movie.FolderPath, "*banner.jpg", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty);
        movie.BackdropFileName = Path.GetFileName(Directory.EnumerateFiles(movie.FolderPath, "*backdrop.jpg", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty);
        movie.PosterFileName = Path.GetFileName(Directory.EnumerateFiles(movie.FolderPath, "*poster.jpg", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty);
        movie.FanartFileName = Path.GetFileName(Directory.EnumerateFiles(movie.FolderPath, "*fanart.jpg", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty);
        // Rebuilds the subtitle list from the .srt files now present in the folder.
        UpdateSubtitles(movie);

        //File size
        FileInfo fileInfo = new(movie.FullPath);
        // FileInfo.Length throws when the main file is missing. That ends this inspection before
        // the save, and the caller logs it.
        movie.MainFileSize = fileInfo.Length;

        string previewJpgFilePath = Path.Combine(cacheFolderPath, "_preview.jpg");
        // The folder's last write time is recorded on every inspection, whether or not a scan
        // runs.
        movie.LastUpdate = Directory.GetLastWriteTime(movie.FolderPath);

        // Scan metadata
        if (movie.ShouldScanMetadata || forceMetadataInspection)
        {
            //First create preview.jpg if poster file exists, otherwise use a File 404 image
            if (!string.IsNullOrEmpty(movie.PosterFileName))
            {
                // The preview is rebuilt on every metadata scan, from the poster when one was
                // found and otherwise from the bundled file-404 image.
                ImageHelper.ResizeAndSaveAsJpg(Path.Combine(movie.FolderPath, movie.PosterFileName), previewJpgFilePath, 400);
            }
            else
            {
                ImageHelper.ResizeAndSaveAsJpg("Resources/file-404.png", previewJpgFilePath, 400);
            }
            // Stored with the configured cache folder path cut off and backslashes trimmed. For
            // example, with D:\cache as that path, D:\cache\42\_preview.jpg becomes
            // 42\_preview.jpg. GetTMDBInfo joins it back to the same root to write the downloaded
            // poster.
            movie.PreviewImageRelativePath = previewJpgFilePath.Replace(_configurationService.Configuration.Paths.CacheFolderPath, string.Empty).Trim('\\');

            // Search TMDbID if not available
            if (!movie.TmdbId.HasValue)
            {
                // An IMDB id takes priority. Without one, the title is searched with the "it"
                // language.
                _log.Info("Searching for the TMDB ID");
                // Without a key, or with TMDB out of reach, the search fails: it is only logged,
                // so the stream analysis and the save below still run.
                try
                {
                    // This try covers a missing key, an unreachable service and an unexpected
                    // response alike; any of them is only logged as a warning.
                    TMDbClient client = new(_configurationService.Configuration.Integrations.Tmdb.ApiKey);
                    if (!string.IsNullOrEmpty(movie.ImdbId))
                    {
                        FindContainer findByImdbId = await client.FindAsync(FindExternalSource.Imdb, movie.ImdbId);
                        if (findByImdbId.MovieResults.Any())
                        {
                            // Any() has just been checked, so FirstOrDefault returns a real result
                            // here.
                            movie.TmdbId = findByImdbId.MovieResults.FirstOrDefault().Id;
                            _log.Info("Found the TMDB ID " + movie.TmdbId + " by IMDB ID");
                        }
                    }
                    else
                    {
                        SearchContainer<SearchMovie> findByTitle = await client.SearchMovieAsync(movie.Title, "it");
                        // Only a single hit is accepted. With zero or several results TmdbId stays
                        // unset, so a later metadata scan searches again.
                        if (findByTitle.Results.Count == 1)
                        {
                            movie.TmdbId = findByTitle.Results.FirstOrDefault().Id;
                            _log.Info("Found the TMDB ID " + movie.TmdbId + " by search");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn(ex);
                }
            }

            //In case we have at least the TMDBID, recover info
            if (movie.TmdbId.HasValue)
            {
                _log.Info("Movie has TMDB ID " + movie.TmdbId + ", recovering informations");
                try
                {
                    // A failure here leaves whatever fields were already copied and is only logged
                    // as a warning.
                    await GetTMDBInfo(movie);
                }
                catch (Exception ex)
                {
                    _log.Warn(ex);
                }
            }

            // Set whether or not the TMDB calls succeeded.
            movie.LastMetadataScan = DateTimeOffset.Now;
        }

        // Scan stream. Should not happen often
        if (movie.ShouldScanStream || forceContentInspection)
        {
            _log.Info("Analyzing stream");
            // The analysis is also saved as "<Id>_full_analysis.json" in the movie's cache folder.
            movie.StreamDescriptor = _mediaConversionService.Analyze(movie.FullPath, Path.Combine(cacheFolderPath, movie.Id + "_full_analysis.json"));
            movie.LastStreamScan = DateTimeOffset.Now;
            _log.Info("Done analyzing stream");
        }

        // && binds tighter than ||, so the last term reads (no NFO name && TmdbId known). These
        // flags are read after the scan timestamps above have been updated.
        if (movie.ShouldScanMetadata || movie.ShouldScanStream || forceContentInspection || string.IsNullOrEmpty(movie.NFOFileName) && movie.TmdbId.HasValue)
        {
            UpdateNFOFile(movie);
        }

        //Save changes
        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");
    }

    /// <summary>
    /// Ids are copied to a list first because each reorganization saves the context. An error on
    /// one movie is logged and the others still run.
    /// </summary>
    protected override void ReorgFiles()
    {
        foreach (string movieId in _context.Movies.Select(o=>o.Id).ToList())
        {
            try
            {
                ReorgFiles(movieId);
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }
    }

    /// <summary>
    /// File naming schema is Title (Year).extension
    /// </summary>
    protected override void ReorgFiles(string id)
    {
        // Moves everything only after the checks on title, year, target and existing folder pass,
        // so an early return leaves the disk untouched.
        Movie movie = _context.Movies.FindById(id);
        _log.Info("Reorganizing files for movie " + movie.Title);

        //Don't reorganize if we don't have main data
        if (string.IsNullOrEmpty(movie.Title) || movie.Year is null || movie.Year == 0)
        {
            _log.Warn("Either we don't have a title or the year, can't generate a proper naming schema");
            return;
        }

        // For example, title "Heat" and year 1995 give "Heat (1995)", then passed through
        // FileNameSafe.
        string newFileNameBase = $"{movie.Title} ({movie.Year})".FileNameSafe();
        // The parent folder is taken by splitting FolderPath on the separator and dropping the
        // last segment. For example, D:\Movies\heat_1995 becomes D:\Movies\Heat (1995).
        string newFolderPath = Path.Combine(string.Join(Path.DirectorySeparatorChar, movie.FolderPath.Split(Path.DirectorySeparatorChar).WithoutLast().ToArray()), newFileNameBase);

        //Don't reorganize if we already have everything under control
        if (newFolderPath == movie.FolderPath)
        {
            // Plain string equality, so the check is case-sensitive.
            _log.Info("Movie is already in the correct place");
            return;
        }

        //Don't reorganize if destination folder exists
        if (Directory.Exists(newFolderPath))
        {
            // An existing folder is never merged into; the movie stays where it is.
            _log.Warn("Destination folder exists, aborting");
            return;
        }

        //Create the new folder
        Directory.CreateDirectory(newFolderPath);

        //Move the identity file
        File.Move(Path.Combine(movie.FolderPath, "alessandria.id"), Path.Combine(newFolderPath, "alessandria.id"));

        //Move the main file, the nfo and known media
        File.Move(movie.FullPath, Path.Combine(newFolderPath, newFileNameBase + Path.GetExtension(movie.FullPath)));
        // With a null or empty name, Path.Combine returns the folder itself. File.Exists is false
        // for a directory, so the move is skipped.
        if (File.Exists(Path.Combine(movie.FolderPath, movie.NFOFileName ?? string.Empty)))
        {
            File.Move(Path.Combine(movie.FolderPath, movie.NFOFileName), Path.Combine(newFolderPath, newFileNameBase + ".nfo"));
        }
        if (File.Exists(Path.Combine(movie.FolderPath, movie.BannerFileName ?? string.Empty)))
        {
            File.Move(Path.Combine(movie.FolderPath, movie.BannerFileName), Path.Combine(newFolderPath, newFileNameBase + "-banner.jpg"));
        }
        if (File.Exists(Path.Combine(movie.FolderPath, movie.PosterFileName ?? string.Empty)))
        {
            File.Move(Path.Combine(movie.FolderPath, movie.PosterFileName), Path.Combine(newFolderPath, newFileNameBase + "-poster.jpg"));
        }
        if (File.Exists(Path.Combine(movie.FolderPath, movie.BackdropFileName ?? string.Empty)))
        {
            File.Move(Path.Combine(movie.FolderPath, movie.BackdropFileName), Path.Combine(newFolderPath, newFileNameBase + "-backdrop.jpg"));
        }
        if (File.Exists(Path.Combine(movie.FolderPath, movie.FanartFileName ?? string.Empty)))
        {
            File.Move(Path.Combine(movie.FolderPath, movie.FanartFileName), Path.Combine(newFolderPath, newFileNameBase + "-fanart.jpg"));
        }

        //Move the subs
        int subIndex = 0;
        // Subtitles are numbered from 01 in GetFiles order, e.g. "Heat (1995).01.srt" and "Heat
        // (1995).02.srt". The numbering fixes their sorted order for UpdateSubtitles.
        Directory.GetFiles(movie.FolderPath, "*.srt").ToList().ForEach(o => File.Move(o, Path.Combine(newFolderPath, newFileNameBase + "." + (++subIndex).ToString("00") + ".srt")));

        //Move the other files and folders as they are
        Directory.GetFileSystemEntries(movie.FolderPath).ToList().ForEach(o => Directory.Move(o, Path.Combine(newFolderPath, Path.GetFileName(o))));

        //Delete old folder
        Directory.Delete(movie.FolderPath, true);

        //Update metadata
        movie.FullPath = Path.Combine(newFolderPath, newFileNameBase + Path.GetExtension(movie.FullPath));
        // The known names are refreshed with the same patterns as Inspect, and now match the
        // renamed files such as "-poster.jpg".
        movie.RelativePath = GenerateRelativePath(movie.FullPath);
        movie.NFOFileName = Path.GetFileName(Directory.EnumerateFiles(movie.FolderPath, "*.nfo", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty);
        movie.BannerFileName = Path.GetFileName(Directory.EnumerateFiles(movie.FolderPath, "*banner.jpg", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty);
        movie.BackdropFileName = Path.GetFileName(Directory.EnumerateFiles(movie.FolderPath, "*backdrop.jpg", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty);
        movie.PosterFileName = Path.GetFileName(Directory.EnumerateFiles(movie.FolderPath, "*poster.jpg", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty);
        movie.FanartFileName = Path.GetFileName(Directory.EnumerateFiles(movie.FolderPath, "*fanart.jpg", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty);
        UpdateSubtitles(movie);

        // Runs only after every move and the old folder's deletion have succeeded. A thrown
        // exception earlier leaves the index unsaved.
        _log.Info("Reorganized files for movie " + movie.Title);

        //Save changes
        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");
    }

    /// <summary>
    /// The .srt files beside the movie, by name: subtitle links address them by position.
    /// </summary>
    private static void UpdateSubtitles(Movie movie)
    {
        // The list is rebuilt from scratch on each call. Sorting by name gives each file the same
        // position however the directory enumerates them.
        movie.Subtitles.Clear();
        movie.Subtitles.AddRange(Directory.EnumerateFiles(movie.FolderPath, "*.srt", SearchOption.TopDirectoryOnly).Order().Select(o => new Subtitle() { FileName = Path.GetFileName(o) }));
    }

    /// <summary>
    /// Fetches the movie in the "it" language with credits and images. It overwrites title,
    /// original title, year, tagline, outline, plot, genres, directors and writers, then downloads
    /// the poster and backdrop when TMDB lists them.
    /// </summary>
    private async Task GetTMDBInfo(Movie movie)
    {
        _log.Info("Gettinging TMDB info for movie " + movie.Title);
        if (movie.TmdbId is null)
        {
            _log.Warn("Movie " + movie.Title + " hasn't a TMDB ID, returning");
            return;
        }

        TMDbClient tMDbClient = new(_configurationService.Configuration.Integrations.Tmdb.ApiKey);
        TMDbLib.Objects.Movies.Movie tmdbResult = await tMDbClient.GetMovieAsync(movie.TmdbId.Value, "it", null, MovieMethods.Credits | MovieMethods.Images);

        movie.Title = tmdbResult.Title;
        movie.OriginalTitle = tmdbResult.OriginalTitle;
        // With no release date the year becomes 0. UpdateNFOFile and ReorgFiles both treat 0 as
        // missing.
        movie.Year = tmdbResult.ReleaseDate.HasValue ? tmdbResult.ReleaseDate.Value.Year : 0;
        movie.Tagline = tmdbResult.Tagline;
        movie.Outline = tmdbResult.Overview;
        // Outline and Plot both receive the overview text.
        movie.Plot = tmdbResult.Overview;
        // Multiple values are joined with ";", e.g. "Crime;Drama".
        movie.Genres = string.Join(";", tmdbResult.Genres.Select(o => o.Name).ToList());
        movie.Directors = string.Join(";", tmdbResult.Credits.Crew.Where(o => o.Job == "Director").Select(o => o.Name).ToList());
        // Crew members are matched on the exact job strings "Director" and "Writer".
        movie.Writers = string.Join(";", tmdbResult.Credits.Crew.Where(o => o.Job == "Writer").Select(o => o.Name).ToList());

        // Download preview if if exists
        using HttpClient wc = new();
        if (!string.IsNullOrEmpty(tmdbResult.PosterPath))
        {
            //If movie has no poster file name creates one
            if (string.IsNullOrEmpty(movie.PosterFileName))
            {
                // For example, "Heat.mkv" becomes "Heat.jpg", and the next line inserts before the
                // last four characters to give "Heat-poster.jpg". This relies on ".jpg" being
                // exactly four characters.
                movie.PosterFileName = Path.ChangeExtension(movie.FileName, ".jpg");
                movie.PosterFileName = movie.PosterFileName.Insert(movie.PosterFileName.Length - 4, "-poster");
            }

            using Stream contentStream = await wc.GetStreamAsync(new Uri("http://image.tmdb.org/t/p/original" + tmdbResult.PosterPath));
            using FileStream outStream = new(Path.Combine(_configurationService.Configuration.Paths.CacheFolderPath, movie.PreviewImageRelativePath), FileMode.Create);
            // The poster bytes overwrite the cache preview at PreviewImageRelativePath, which
            // Inspect sets before calling this method. No poster file is written into the movie
            // folder.
            await contentStream.CopyToAsync(outStream);
        }

        // Download backdrop if exists
        if (!string.IsNullOrEmpty(tmdbResult.BackdropPath))
        {
            //If movie has no banner anbd fanart file names creates them
            if (string.IsNullOrEmpty(movie.BackdropFileName))
            {
                movie.BackdropFileName = Path.ChangeExtension(movie.FileName, ".jpg");
                movie.BackdropFileName = movie.BackdropFileName.Insert(movie.BackdropFileName.Length - 4, "-backdrop");
            }
            // Fanart gets a name derived the same way; the download below writes only the backdrop
            // file.
            if (string.IsNullOrEmpty(movie.FanartFileName))
            {
                movie.FanartFileName = Path.ChangeExtension(movie.FileName, ".jpg");
                movie.FanartFileName = movie.FanartFileName.Insert(movie.FanartFileName.Length - 4, "-fanart");
            }

            using Stream contentStream = await wc.GetStreamAsync(new Uri("http://image.tmdb.org/t/p/original" + tmdbResult.BackdropPath));
            using FileStream outStream = File.Create(Path.Combine(movie.FolderPath, movie.BackdropFileName));
            // File.Create replaces any existing backdrop in the movie folder.
            await contentStream.CopyToAsync(outStream);
        }

        _log.Info("Got TMDB info for movie " + movie.Title);
    }

    /// <summary>
    /// Writes the metadata as XML in the movie folder. The file name is kept when one is known, so
    /// an existing NFO is overwritten in place.
    /// </summary>
    private void UpdateNFOFile(Movie movie)
    {
        _log.Info("Generating KODI NFO file info for movie " + movie.Title);

        //Check if we have enough data to create NFO file
        if (string.IsNullOrEmpty(movie.Title) || movie.Year == 0)
        {
            _log.Warn("Movie " + movie.Title + " hasn't enough metadata, returning");
            return;
        }

        //Create NFO file name if none exists
        if (string.IsNullOrEmpty(movie.NFOFileName))
        {
            // Derived from the main file, e.g. "Heat (1995).mkv" gives "Heat (1995).nfo".
            movie.NFOFileName = Path.GetFileName(Path.ChangeExtension(movie.FullPath, ".nfo"));
        }

        //Create the NFO
        KODIMovieNFO kODIMovieNFO = new(movie);
        XmlSerializer Serializer = new(kODIMovieNFO.GetType());
        using FileStream fs = new(Path.Combine(movie.FolderPath, movie.NFOFileName), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
        // FileMode.Create truncates an existing file, so the NFO is always fully rewritten from
        // the current entry.
        Serializer.Serialize(fs, kODIMovieNFO);
    }

    /// <summary>
    /// Every video found anywhere under the black-hole folder moves into a new folder of its own,
    /// inside the first library folder. For example, drop\x\Heat.mkv becomes
    /// &lt;library0&gt;\Heat\Heat.mkv, ready for SearchNew to find. Non-video files stay behind.
    /// </summary>
    protected override void ImportBlackHole()
    {
        _log.Info("Importing video files from BlackHole");
        //Find all videos in all drops
        List<string> blackHoleFiles = Directory.GetFiles(_blackHoleFolderPath, "*.*", SearchOption.AllDirectories).Where(a => BaseLibrary.IsVideo(a)).ToList();
        if (blackHoleFiles.Count == 0)
        {
            _log.Info("BlackHole does not contain any video file");
            return;
        }
        foreach (string blackHoleFile in blackHoleFiles)
        {
            _log.Info("Processing " + blackHoleFile);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(blackHoleFile);
            string fileNameWithExtension = Path.GetFileName(blackHoleFile);
            Directory.CreateDirectory(Path.Combine(LibraryFolderPaths[0], fileNameWithoutExtension));
            // File.Move throws when the target already exists. Nothing here catches it, so the
            // import stops at that file.
            File.Move(blackHoleFile, Path.Combine(LibraryFolderPaths[0], fileNameWithoutExtension, fileNameWithExtension));
            _log.Info("Processed " + blackHoleFile);
        }
        _log.Info("Done importing video files from BlackHole");
    }

    protected override Dictionary<Device, List<string>> GetDevicesToSync()
    {
        // Maps each device of every profile to all files under the folders of movies assigned to
        // it. Unless the device publishes seen elements, a movie is left out when the device's
        // profile has a relation whose Progress is not below the duration. For example, progress
        // 7200 against 7200 seconds counts as seen.
        return _context.Profiles.SelectMany(o => o.Devices).ToDictionary(o => o, o => _context.Movies.Where(m => m.ToDevices.Contains(o.Id) && (o.PublishSeenElements || !m.ProfileRelations.Any(p => p.ProfileId == o.Parent.Id && !(p.Progress < m.StreamDescriptor.DurationSeconds)))).Select(m => m.FolderPath).SelectMany(p => Directory.EnumerateFiles(p, "*.*", SearchOption.AllDirectories)).ToList());
    }

    internal void ConvertForStreaming(string id)
    {
        Movie movie = _context.Movies.FindById(id);
        // Conversion runs only when the stream cannot be streamed. The output is the same path
        // with an .mp4 extension next to the source, or with ".converted.mp4" when the source is
        // an .mp4 already.
        if (!movie.StreamDescriptor.CanStream)
        {
            string outputPath = Path.ChangeExtension(movie.FullPath, "mp4");
            if (outputPath.Equals(movie.FullPath, StringComparison.OrdinalIgnoreCase)) outputPath = Path.ChangeExtension(movie.FullPath, "converted.mp4");
            // Writes MP4 with AAC audio and H.264 video from ffmpeg's Intel Quick Sync encoder.
            // frag_keyframe+empty_moov produce a fragmented file that can be played while being
            // read.
            ExternalProgramsHelper externalProgramsHelper = new()
            {
                ProgramName = "ffmpeg.exe",
                Arguments = $" -i \"{movie.FullPath}\" -f mp4 -acodec aac -vcodec h264_qsv -movflags frag_keyframe+empty_moov \"{outputPath}\" ",
                EnableStdInWrite = false
            };
            externalProgramsHelper.Execute();
        }
    }
}
