/*
 * Exposes HTTP GET endpoints under api/bridge that pass query-string arguments to one of four
 * injected metadata services and return whatever each service produces as the response body. The
 * controller keeps no state between requests, and each action awaits exactly one service call.
 */
using Alessandria.Models.Context;
using Alessandria.Services;
using Alessandria.Services.MetadataProviders;
using Microsoft.AspNetCore.Mvc;

namespace Alessandria.Controllers;

[ApiController, Route("api/bridge")]
public class ApiBridgeController : BaseController
{
    /// <summary>
    /// These fields hold the injected services and are set only in the constructor, while the
    /// shared profile, configuration and database context go to the base class.
    /// </summary>
    private readonly ComicVineService cv;

    private readonly TMDBService tmdb;

    private readonly GeniusLyricsService gl;

    private readonly OpenLibraryService ol;
    
    public ApiBridgeController(
        ProfileService _profileService,
        ConfigurationService _configurationService,
        Context _context,
        ComicVineService _comicVineService,
        TMDBService _tmdbService,
        GeniusLyricsService _geniusLyricsService,
        OpenLibraryService _openLibraryService
    ) : base(_profileService, _configurationService, _context)
    {
        cv = _comicVineService;
        tmdb = _tmdbService;
        gl = _geniusLyricsService;
        ol = _openLibraryService;
    }

    /// <summary>
    /// When the query string omits strict, it defaults to false, and both values are passed on
    /// unchanged.
    /// </summary>
    [HttpGet, Route("comicvine/volumesbyname")]
    public async Task<IEnumerable<Models.SearchOnResult>> SearchVolumesByName(
        string name,
        bool strict = false
    )
    {
        return await cv.SearchVolumesByName(name, strict);
    }

    [HttpGet, Route("tmdb/moviebytitle")]
    public async Task<IEnumerable<Models.SearchOnResult>> SearchMovieByTitle(string title)
    {
        return await tmdb.SearchMovieByTitle(title);
    }

    /// <summary>
    /// Returns the lyrics library's own song model rather than SearchOnResult, so this response has
    /// a different JSON shape from the other endpoints.
    /// </summary>
    [HttpGet, Route("genius/trackbyartistandtitle")]
    public async Task<List<GeniusLyrics.NET.Models.SearchSong.Song>> SearchTrackByArtistAndTitle(string title,string artist)
    {
        return await gl.SearchTracksByArtistAndTitle(title,artist);
    }

    [HttpGet, Route("openlibrary/workbyquery")]
    public async Task<IEnumerable<Models.SearchOnResult>> SearchWorkByQuery(string query)
    {
        return await ol.SearchWorkByQuery(query);
    }

    /// <summary>
    /// The key is read from the query string rather than from a route segment.
    /// </summary>
    [HttpGet, Route("openlibrary/editionsbyworkkey")]
    public async Task<IEnumerable<Models.SearchOnResult>> GetEditionsByWorkKey(string key)
    {
        return await ol.GetEditionsByWorkKey(key);
    }
}
