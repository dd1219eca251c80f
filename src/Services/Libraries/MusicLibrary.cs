/*
 * Keeps an index of audio tracks in step with a library folder and fills in each track's details.
 * SearchNew walks the folder, adds unseen audio files and corrects the stored paths of known ones,
 * while RemoveMissing drops entries whose file is gone or lies outside the current libraries.
 * Inspect reads tags, a lyrics match and a stream analysis into each track. All of these change
 * the shared context's Tracks and persist them with _context.Save; the long loops save every 100
 * changes. GetDevicesToSync maps sync devices to the tracks their profile has rated.
 */
using Alessandria.Helpers;
using Alessandria.Models.Context.Music;
using Alessandria.Services.MetadataProviders;
using GeniusLyrics.NET.Models.SearchSong;
using TagLib;
using File = System.IO.File;

namespace Alessandria.Services.Libraries;

/// <summary>
/// Track indexing for music, built on BaseLibrary with a media converter for stream analysis and a
/// Genius lyrics client for lyric lookups.
/// </summary>
public class MusicLibrary(
    ConfigurationService configurationService,
    Models.Context.Context context,
    MediaConversionService mediaConversionService,
    MessageService messageService,
    GeniusLyricsService geniusLyricsService
) : BaseLibrary<Models.Context.Music.Track>(configurationService, context, messageService) {
    private readonly MediaConversionService _mediaConversionService = mediaConversionService;
    private readonly GeniusLyricsService _geniusLyricsService = geniusLyricsService;

    /// <summary>
    /// Only logs; SearchNew already matches moved files by their relative path, so no separate pass
    /// is made here.
    /// </summary>
    internal override void SearchMoved() {
        _log.Info("Won't search for moved tracks; a full search (new + moved) wull be performed in SearchNew");
    }

    internal override void SearchNew(string libraryFolderPath) {
        _log.Info("Searching for new + moved tracks");
        var curSaveCnt = 0;
        // The index is loaded once as a list, so tracks added during the loop are not matched
        // again by later files.
        var index = _context.Tracks.ToList();
        var filesOnDisk = Directory.EnumerateFiles(libraryFolderPath, "*.*", SearchOption.AllDirectories)
            .Where(a => IsAudio(a)).ToList();
        foreach (var fileOnDisk in filesOnDisk) {
            var relativeFilePath = GenerateRelativePath(fileOnDisk);
            // Matching ignores letter case, so a file whose path changed only in case updates the
            // existing track instead of creating a second one.
            var foundTack = index.FirstOrDefault(o =>
                o.RelativePath.Equals(relativeFilePath, StringComparison.CurrentCultureIgnoreCase));
            if (foundTack != null) {
                // The stored FullPath keeps the letter case found on disk, which case-sensitive
                // file systems need to open the file again.
                if (foundTack.FullPath != fileOnDisk ||
                    foundTack.RelativePath != relativeFilePath) {
                    _log.Info($"Updating {relativeFilePath}");
                    foundTack.FullPath = fileOnDisk;
                    foundTack.RelativePath = relativeFilePath;
                    curSaveCnt++;
                }
            }
            else {
                _log.Info($"Adding {relativeFilePath} to index");
                foundTack = new Models.Context.Music.Track() {
                    FullPath = fileOnDisk,
                    RelativePath = relativeFilePath,
                    LastUpdate = File.GetLastWriteTime(fileOnDisk)
                };

                _context.Tracks.Add(foundTack);
                curSaveCnt++;
            }

            // Only real changes count, and a save happens each time the count reaches 100: after
            // 100 updates or additions it saves and restarts at 0. Unchanged files never trigger a
            // save.
            if (curSaveCnt <= 0 || curSaveCnt % 100 != 0) {
                continue;
            }

            _log.Info("Saving changes");
            _context.Save();
            _log.Info("Done saving changes");
            curSaveCnt = 0;
        }

        // Saves whatever is left after the last full batch, for example 37 changes when 237 were
        // made.
        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");
        _log.Info("Done searching for new + moved tracks");
    }

    protected override void RemoveMissing() {
        _log.Info("Removing missing tracks");
        // Iterating a snapshot list lets tracks be removed from the context inside the loop.
        var trackIndex = _context.Tracks.ToList();
        foreach (var track in trackIndex) {
            // A track is kept only while its file exists and InCurrentLibraries still accepts its
            // path; either failing removes it.
            if (File.Exists(track.FullPath) && InCurrentLibraries(track.FullPath)) continue;
            _log.Info($"Removing {track.RelativePath}");
            _context.Tracks.Remove(track);
        }

        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");
        _log.Info("Done removing missing tracks");
    }

    /// <summary>
    /// Failed tracks are logged and skipped without counting, so each intermediate save comes after
    /// 100 successful inspections.
    /// </summary>
    public override async Task Inspect(bool forceMetadataInspection = false, bool forceContentInspection = false) {
        var curBatchSize = 0;
        foreach (var track in _context.Tracks) {
            try {
                await InspectTrack(track, forceMetadataInspection, forceContentInspection);
                curBatchSize++;
            }
            catch (Exception e) {
                _log.Error(e);
            }

            if (curBatchSize <= 0 || curBatchSize % 100 != 0) {
                continue;
            }

            _log.Info("Saving changes");
            _context.Save();
            _log.Info("Done saving changes");
            curBatchSize = 0;
        }

        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");
    }

    /// <summary>
    /// Unlike the full pass, an exception here is not caught, so nothing is saved when the
    /// inspection fails.
    /// </summary>
    public override async Task Inspect(string id, bool forceMetadataInspection = false, bool forceContentInspection = false) {
        var track = _context.Tracks.FindById(id);
        await InspectTrack(track, forceMetadataInspection, forceContentInspection);

        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");
    }

    /// <summary>
    /// Reads the tags, the lyrics and the stream of one track when due or forced. Does not save.
    /// </summary>
    private async Task InspectTrack(Models.Context.Music.Track track, bool forceMetadataInspection, bool forceContentInspection) {
        var inspectStart = DateTimeOffset.Now;
        _log.Info($"Inspecting {track.RelativePath}");
        // The file's write time is refreshed on every inspection, even when neither scan is due.
        track.LastUpdate = File.GetLastWriteTime(track.FullPath);
        if (track.ShouldScanMetadata || forceMetadataInspection) {
            _log.Info("Reading ID3");
            using (var tfile = TagLib.File.Create(track.FullPath)) {
                track.AlbumName = tfile.Tag.Album ?? "N/A";
                // Left null without an album-artist tag, so that Track falls back to the artist.
                track.AlbumArtistName = tfile.Tag.FirstAlbumArtist;
                // The artist falls back from performer to album artist to "N/A", so it is never
                // null.
                track.ArtistName = tfile.Tag.FirstPerformer ?? tfile.Tag.FirstAlbumArtist ?? "N/A";
                track.Number = tfile.Tag.Track;
                track.DiscNumber = tfile.Tag.Disc;
                track.Title = tfile.Tag.Title;
                // TagLib gives the year as an unsigned value; it is cast to int.
                track.Year = (int)tfile.Tag.Year;
                track.Description = tfile.Tag.Description;

                // The first picture of the tags (usually the cover) is the track's preview.
                track.PreviewImageRelativePath = null;
                if (tfile.Tag.Pictures.FirstOrDefault() is { } picture) {
                    // The preview is named after the track id, so a later scan overwrites the same
                    // cache file.
                    var previewImagePath = Path.Combine(CacheRootFolderPath, $"{track.Id}_preview.jpg");
                    ImageHelper.ResizeAndSaveAsJpg(picture.Data.Data, previewImagePath, 400);
                    // Stored relative to the configured cache folder.
                    track.PreviewImageRelativePath = Path.GetRelativePath(_configurationService.Configuration.Paths.CacheFolderPath, previewImagePath);
                }
            }

            _log.Info("Done reading ID3");
            _log.Info("Reading GeniusLyrics");
            // A forced scan alone never triggers the lookup: it needs ShouldScanMetadata and no
            // lyrics id yet. A track that already has an id is never searched again.
            if (track.ShouldScanMetadata && track.GeniusLyricsId is null) {
                await TryGetGeniusLyricsInfo(track);
            }

            _log.Info("Done Reading GeniusLyrics");
            track.LastMetadataScan = DateTimeOffset.Now;
        }

        if (track.ShouldScanStream || forceContentInspection) {
            _log.Info("Analyzing stream");
            track.StreamDescriptor = _mediaConversionService.Analyze(track.FullPath,
                Path.Combine(CacheRootFolderPath, $"{track.Id}_full_analysis.json"));
            track.LastStreamScan = DateTimeOffset.Now;
            _log.Info("Done analyzing stream");
        }

        _log.Info($"Done inspecting; took {DateTimeOffset.Now.Subtract(inspectStart).TotalMilliseconds:###,###,##0} ms");
    }

    /// <summary>
    /// Errors are logged and swallowed; with no match or a failure the Genius fields stay null, so
    /// a later due metadata scan tries again.
    /// </summary>
    private async Task TryGetGeniusLyricsInfo(Models.Context.Music.Track track) {
        try {
            Song? song = await this._geniusLyricsService.SearchTrackByArtistAndTitle(track.Title, track.ArtistName);
            if (song is not null) {
                track.GeniusLyricsId = song.Id;
                track.GeniusLyricsPageUrl = song.Url;
                track.GeniusLyricsLyrics = song.Lyrics;
            }
        }
        catch (Exception e) {
            this._log.Error(e);
        }
    }

    protected override void ReorgFiles() {
    }

    protected override void ReorgFiles(string id) {
    }

    protected override Dictionary<Models.Context.Profiles.Device, List<string>> GetDevicesToSync() {
        // Each device marked as a favourite music destination is mapped to the full paths of
        // tracks that the device's parent profile rated above 0; unrated or zero-rated tracks are
        // left out.
        return _context.Profiles.SelectMany(o => o.Devices).Where(o => o.FavouriteMusicDestination).ToDictionary(
            o => o,
            o => _context.Tracks.Where(t => t.ProfileRelations.Any(p => p.ProfileId == o.Parent.Id && p.Rating > 0))
                .Select(m => m.FullPath).ToList());
    }
}
