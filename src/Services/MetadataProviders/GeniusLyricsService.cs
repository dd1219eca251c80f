/*
 * Wraps GeniusClient for song lookups by title and artist or by id. TryCreateClient builds the
 * client lazily from the configured token and caches it in _geniusClient. While no token is set,
 * every call returns null or an empty list and sends no request.
 */
using GeniusLyrics.NET;


namespace Alessandria.Services.MetadataProviders;

public class GeniusLyricsService
{
    private readonly ConfigurationService _configurationService;
    private GeniusClient? _geniusClient;

    public GeniusLyricsService(ConfigurationService configurationService)
    {
        _configurationService = configurationService;
    }
    /// <summary>
    /// Builds the client at most once. If the token is missing, the field stays null and the next
    /// call checks the configuration again.
    /// </summary>
    bool TryCreateClient(out GeniusClient? geniusClient)
    {
        if (_geniusClient is null)
        {
            if (!string.IsNullOrEmpty(_configurationService.Configuration?.Integrations?.GeniusLyrics?.Token))
            {
                _geniusClient = new GeniusClient(_configurationService.Configuration.Integrations.GeniusLyrics.Token!);
            }
        }
        geniusClient = _geniusClient;
        return geniusClient is not null;
    }

    /// <summary>
    /// Fetches song details only when the search finds exactly one match; zero or several matches
    /// give null.
    /// </summary>
    public async Task<GeniusLyrics.NET.Models.SearchSong.Song?> SearchTrackByArtistAndTitle(string title, string artist)
    {
        if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(artist) && TryCreateClient(out var geniusClient))
        {
            var searchResults = await geniusClient!.SearchSong(title, artist, true);
            if (searchResults.Count == 1)
            {
                return await geniusClient.GetSongById((ulong)searchResults[0].Id);
            }
        }
        return default;
    }

    public async Task<List<GeniusLyrics.NET.Models.SearchSong.Song>> SearchTracksByArtistAndTitle(string title, string artist)
    {
        if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(artist) && TryCreateClient(out var geniusClient))
        {
            return await geniusClient!.SearchSong(title, artist, true);
        }
        return new();
    }

    public async Task<GeniusLyrics.NET.Models.SearchSong.Song?> GetTrackById(int id)
    {
        if (TryCreateClient(out var geniusClient))
        {
            return await _geniusClient!.GetSongById((ulong)id);
        }
        return default;
    }
}
