/*
 * Exposes the music library over HTTP under api/musiclibrary: track listing with filters and
 * ordering, artist and album lists, search, per-profile playlists and ratings, file download,
 * share links and Genius lyrics linking. Most actions query or change the shared Context and call
 * _context.Save() after a change. Playlist and rating data belong to the current profile from
 * ProfileService, so every playlist action and the rating filters depend on who is signed in.
 * Metadata inspection is not run during the request; it is handed to a Hangfire background job.
 */
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Movies;
using Alessandria.Models.Context.Music;
using Alessandria.Models.Context.Profiles;
using Alessandria.Services;
using Alessandria.Services.Libraries;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using NLog;
using System.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alessandria.Helpers;
using Alessandria.Services.MetadataProviders;

namespace Alessandria.Controllers.Libraries;

[ApiController]
[Route("api/musiclibrary")]
public class MusicLibraryController : BaseController
{
    /// <summary>
    /// Library service; used here only to queue its Inspect job.
    /// </summary>
    private readonly MusicLibrary _musicLibrary;
    /// <summary>
    /// Looks up Genius songs by numeric id so a track can be linked to lyrics.
    /// </summary>
    private readonly GeniusLyricsService _geniusLyricsService;

    public MusicLibraryController(ProfileService profileService,
        ConfigurationService configurationService, Context context, MusicLibrary musicLibrary, GeniusLyricsService geniusLyricsService) 
        : base(profileService, configurationService, context)
    {
        _musicLibrary = musicLibrary;
        _geniusLyricsService = geniusLyricsService;
    }

    [HttpGet]
    [Route("forcemetadatainspection")]
    public void ForceMetadataInspection()
    {
        // Hangfire only queues the job, so the request returns before the inspection runs or
        // finishes.
        BackgroundJob.Enqueue(() => _musicLibrary.Inspect(true, false));
    }

    [HttpGet]
    [Route("tracks")]
    public IEnumerable<Track> Tracks([FromQuery] GetElementsParameters parameters)
    {
        //Need to fill all and then sort and then limit,
        //cannot overwrite limit else the sorting logic is broken
        parameters.Limit = (
            !string.IsNullOrEmpty(parameters.AlbumName) ||
            parameters.PlayListID != null) ? 1000 : parameters.Limit;
        // Tokens from the comma-separated FilterView, checked below for the rating filter names.
        var filters = new List<string>();
        var queryElements = _context.Tracks.AsQueryable();
        if (!string.IsNullOrEmpty(parameters.FilterView))
        {
            filters.AddRange(parameters.FilterView.CleanSplit(","));
        }
        if (!string.IsNullOrEmpty(parameters.Id))
        {
            queryElements = queryElements.Where(o => o.Id == parameters.Id);
        }
        if (!string.IsNullOrEmpty(parameters.AlbumName))
        {
            queryElements = queryElements.Where(o => o.AlbumName.Equals(parameters.AlbumName, StringComparison.InvariantCultureIgnoreCase));
        }
        if (!string.IsNullOrEmpty(parameters.ArtistName))
        {
            queryElements = queryElements.Where(o => o.AlbumArtistName.Equals(parameters.ArtistName, StringComparison.InvariantCultureIgnoreCase));
        }
        if (parameters.PlayListID != null)
        {
            var playList = _profileService.CurrentProfile.PlayLists.FirstOrDefault(o => o.Id == parameters.PlayListID);
            // Keeps only tracks whose id appears in the current profile's playlist with the given
            // id.
            queryElements = queryElements.Where(o => playList.TracksIds.Contains(o.Id));
        }
        //Rating filters do not apply to playlists and albums
        if (parameters.PlayListID == null && string.IsNullOrEmpty(parameters.AlbumName))
        {
            // only-high-rated wins when both names are given: only tracks this profile rated above
            // zero are kept, so unrated tracks drop out. exclude-low-rated keeps unrated tracks
            // and drops only those rated below zero.
            if (filters.Contains("only-high-rated"))
            {
                queryElements = queryElements.Where(o =>
                    o.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Rating > 0));
            }
            else if (filters.Contains("exclude-low-rated"))
            {
                queryElements = queryElements.Where(o => 
                    !o.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Rating < 0));
            }
        }
        if (parameters.PlayListID != null)
        {
            // Playlists are shuffled, because ordering by a fresh Guid per row gives a new random
            // order on each call.
            queryElements = queryElements
                .OrderBy(o => Guid.NewGuid());
        }
        else if (!string.IsNullOrEmpty(parameters.AlbumName))
        {
            // Albums play in disc order and then by track number, e.g. disc 1 track 12 comes
            // before disc 2 track 1.
            queryElements = queryElements
                .OrderBy(o => o.DiscNumber)
                .ThenBy(o => o.Number);
        }
        else if (parameters.Random)
        {
            queryElements = queryElements
                .OrderBy(o => Guid.NewGuid());
        }
        else
        {
            // Default order groups tracks by album artist, then album, then disc and track, so a
            // capped page still shows whole runs of albums.
            queryElements = queryElements
                .OrderBy(o => o.AlbumArtistName)
                .ThenBy(o => o.AlbumName)
                .ThenBy(o => o.DiscNumber)
                .ThenBy(o => o.Number);
        }

        // Limit is applied after ordering, so it cuts the sorted or shuffled list. Each remaining
        // track is projected with ForProfile for the current profile.
        queryElements = queryElements
            .Take(parameters.Limit)
            .Select(o => o.ForProfile(_profileService.CurrentProfile));

        return queryElements;
    }

    [HttpGet]
    [Route("albums")]
    public IEnumerable<string> Albums(string? artistName = null)
    {
        // With no artist, album names come from all tracks. Otherwise the artist match is an
        // exact, case-sensitive comparison, unlike the case-insensitive filter in Tracks.
        return _context.Tracks.Where(o =>
                string.IsNullOrEmpty(artistName) || 
                o.AlbumArtistName == artistName
            )
            .Select(o => o.AlbumName)
            .Distinct()
            .OrderBy(o => o);
    }

    [HttpGet]
    [Route("search")]
    public IEnumerable<SearchResult> Search(string query, int resultLimitPerType = 10)
    {
        query = query.ToLower();
        // A track matches if the query appears in its title (a null title counts as empty), album
        // artist or album name, ignoring case.
        var tracks = _context.Tracks
            .Where(o =>
                (o.Title ?? string.Empty).Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                o.AlbumArtistName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                o.AlbumName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            );
        var artists = tracks.Select(o => o.AlbumArtistName).Distinct();
        // Albums are de-duplicated by name alone, so two artists' albums with the same title yield
        // one result, labelled with whichever artist comes first.
        var albums = tracks.Select(o => new { o.AlbumArtistName, o.AlbumName }).DistinctBy(o => o.AlbumName);
        IEnumerable<SearchResult> results = Array.Empty<SearchResult>();
        // Each kind is capped separately, so with the default of 10 up to 30 results come back.
        // The final sort puts results whose title contains the query first, keeping the rest after
        // them.
        results = results
            .Union(artists.Take(resultLimitPerType).Select(o => new SearchResult() { Type = BaseTypes.Artist, Title = o, Value = o}))
            .Union(albums.Take(resultLimitPerType).Select(o => new SearchResult() { Type = BaseTypes.Album, Title = o.AlbumName + " (" + o.AlbumArtistName + ")", Value = o.AlbumName}))
            .Union(tracks.Take(resultLimitPerType).Select(o => new SearchResult() { Type = BaseTypes.Track, Title = $"{o.Title} - {o.AlbumName} ({o.AlbumArtistName})", Value = o.Id.ToString()}))
            .OrderByDescending(o => o.Title.Contains(query, StringComparison.InvariantCultureIgnoreCase));
        return results;
    }

    [HttpGet]
    [Route("artists")]
    public IEnumerable<string> Artists()
    {
        return _context.Tracks.Select(o => o.AlbumArtistName)
            .Distinct()
            .OrderBy(o => o);
    }

    [HttpGet]
    [Route("albumsbyartists")]
    public Dictionary<string, List<string>> AlbumsByArtists()
    {
        // Keys are album artists and values are their distinct album names, listed in the order
        // they first appear rather than sorted.
        return _context.Tracks
            .GroupBy(o => o.AlbumArtistName)
            .ToDictionary(o => o.Key, o => o.Select(t => t.AlbumName).Distinct().ToList());
    }
    
    [HttpGet]
    [Route("playlists")]
    public IEnumerable<PlayList> GetPlayLists()
    {
        // The profile is loaded from the context by the current profile's id, and its playlists
        // are returned sorted by display name.
        var profile = _context.Profiles.FindById(_profileService.CurrentProfile.Id);
        return profile.PlayLists.OrderBy(o => o.DisplayName);
    }

    [HttpPost]
    [Route("playlists")]
    public void AddPlayList([FromBody] PlayList newPlaylist)
    {
        var profile = _context.Profiles.FindById(_profileService.CurrentProfile.Id);
        // Display names must be unique within a profile. The check is an exact, case-sensitive
        // match, and a clash returns 409 Conflict without saving.
        var existingPlaylist = profile.PlayLists.FirstOrDefault(o => o.DisplayName == newPlaylist.DisplayName);
        if (existingPlaylist != null)
        {
            throw new HttpException(HttpStatusCode.Conflict);
        }
        profile.PlayLists.Add(newPlaylist);
        _context.Save();
    }

    [HttpDelete]
    [Route("playlists/{playListId}")]
    public void DeletePlayList(string playListId)
    {
        // An unknown id removes nothing, but Save still runs.
        var playList = _profileService.CurrentProfile.PlayLists.FirstOrDefault(o => o.Id == playListId);
        if (playList != null)
        {
            _profileService.CurrentProfile.PlayLists.Remove(playList);
        }
        _context.Save();
    }
    
    [HttpPost]
    [Route("playlists/{playListId}/tracks/{trackId}")]
    public void AddTrackToPlayList(string playListId, string trackId)
    {
        // The profile is loaded from the context, so the change to its playlist is the one that
        // Save writes.
        var profile = _context.Profiles.FindById(_profileService.CurrentProfile.Id);
        var playList = profile.PlayLists.FirstOrDefault(o => o.Id == playListId);
        _log.Info($"Adding track {trackId} to playlist {playListId} for profile {profile.DisplayName}");
        // A track id already in the list is not added again, and nothing is saved in that case.
        if (!playList.TracksIds.Contains(trackId))
        {
            playList.TracksIds.Add(trackId);
            _context.Save();
        }
        _log.Info($"Added track {trackId} to playlist {playListId} for profile {profile.DisplayName}");
    }
    
    [HttpDelete]
    [Route("playlists/{playListId}/tracks/{trackId}")]
    public void RemoveTrackFromPlayList(string playListId, string trackId)
    {
        var playList = _profileService.CurrentProfile.PlayLists.FirstOrDefault(o => o.Id == playListId);
        _log.Info($"Removing track {trackId} from playlist {playListId} for profile {_profileService.CurrentProfile.DisplayName}");
        // List.Remove does nothing if the id is not present, so removing a missing track leaves
        // the list unchanged.
        playList.TracksIds.Remove(trackId);
        _context.Save();
        _log.Info($"Removed track {trackId} from playlist {playListId} for profile {_profileService.CurrentProfile.DisplayName}");
    }

    [HttpPut]
    [Route("tracks/{trackId}/rating/{rating}")]
    public void RateTrack(string trackId, int rating)
    {
        var contentItem = _context.Tracks.FindById(trackId);
        _log.Info($"Rating {trackId} {rating} for profile {_profileService.CurrentProfile.DisplayName}");
        var contentItemProfileRelation = contentItem.ProfileRelations
            .FirstOrDefault(o => o.ProfileId == _profileService.CurrentProfile.Id);
        if (contentItemProfileRelation == null)
        {
            // The first rating from a profile creates its relation at a neutral 0 before the step
            // is added.
            contentItemProfileRelation = new ContentItemProfileRelation()
            {
                ProfileId = _profileService.CurrentProfile.Id,
                Rating = 0
            };
            contentItem.ProfileRelations.Add(contentItemProfileRelation);
        }
        // The rating parameter is a step added to the stored value, and the result is clamped to
        // -1..1. Examples: 0 + 1 = 1; 1 + 1 = 2, clamped to 1; -1 + 1 = 0, which returns a
        // disliked track to neutral.
        var newRating = contentItemProfileRelation.Rating + rating;
        newRating = newRating > 1 ? 1 : newRating < -1 ? -1 : newRating;
        contentItemProfileRelation.Rating = newRating;
        _context.Save();
        _log.Info($"Rated {trackId} {rating} for profile {_profileService.CurrentProfile.DisplayName}");
    }

    [HttpGet]
    [Route("contentitems/{contentItemId}/download")]
    [ProducesResponseType(typeof(PhysicalFileResult), 200)]
    public PhysicalFileResult ContentItemDownload(string contentItemId)
    {
        var track = _context.Tracks.FindById(contentItemId);
        var provider = new FileExtensionContentTypeProvider();
        // The MIME type is looked up from the file name's extension. An unknown extension leaves
        // contentType null, and the file is then sent as application/octet-stream.
        provider.TryGetContentType(Path.GetFileName(track.FullPath), out var contentType);
        return new PhysicalFileResult(track.FullPath, contentType ?? "application/octet-stream");
    }
    
    [Produces("text/plain")]
    [HttpGet]
    [Route("contentitems/{contentItemId}/sharelink")]
    public string ContentItemGetShareLink(string contentItemId, bool raw, DateTimeOffset? notAfter)
    {
        // The token is issued for this item with an optional expiry, notAfter. It is then embedded
        // in a stream URL built by StreamsController; raw is passed straight through.
        var token = _profileService.GenerateShareToken(contentItemId, notAfter);
        return StreamsController.GetStreamUrl(token, BaseTypes.Track, contentItemId, raw);
    }
    
    [HttpPut]
    [Route("tracks/{trackId}/geniuslyricsid/{geniuslyricsid}")]
    public async Task SetGeniusLyricsId(string trackId, int geniuslyricsid)
    {
        var track = _context.Tracks.FindById(trackId);
        // The track is changed only when the lookup returns a song. Otherwise the request ends
        // without saving or reporting an error.
        if (await _geniusLyricsService.GetTrackById(geniuslyricsid) is { } song)
        {
            // The Genius id, page URL and lyrics are copied onto the track together, so all three
            // describe the same song.
            track.GeniusLyricsId = song.Id;
            track.GeniusLyricsPageUrl = song.Url;
            track.GeniusLyricsLyrics = song.Lyrics;
            _context.Save();
        }
    }
}
