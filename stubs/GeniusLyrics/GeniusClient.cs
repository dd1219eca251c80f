// Stand-in for the GeniusLyrics.NET package (not served by any registry): only the members this project calls.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GeniusLyrics.NET.Models.SearchSong;
using HtmlAgilityPack;

namespace GeniusLyrics.NET;

/// <summary>
/// Calls the Genius API with a Bearer token. Lyrics are not in the API: they are read from the
/// song page (the divs whose class contains "Lyrics__Container").
/// </summary>
public class GeniusClient
{
    /// <summary>Base of every API request; can point elsewhere (e.g. a local test server).</summary>
    public static string BaseUrl { get; set; } = "https://api.genius.com/";

    private static readonly HttpClient _httpClient = new();

    private readonly string _token;

    public GeniusClient(string token)
    {
        _token = token;
    }

    /// <summary>
    /// Searches "title artist" and keeps the songs whose title and primary artist match the ones
    /// given (case, punctuation and bracketed parts such as "(Remastered)" are ignored). With
    /// optimizeQuery the query itself is sent without those parts. Never returns null.
    /// </summary>
    public async Task<List<Song>> SearchSong(string title, string artist, bool optimizeQuery)
    {
        var query = optimizeQuery ? $"{Normalize(title)} {Normalize(artist)}" : $"{title} {artist}";
        var reply = await GetApiAsync("search?q=" + Uri.EscapeDataString(query));
        var songs = new List<Song>();
        if (reply?["response"]?["hits"] is not JsonArray hits)
        {
            return songs;
        }

        var wantedTitle = Normalize(title);
        var wantedArtist = Normalize(artist);
        foreach (var hit in hits)
        {
            var result = hit?["result"];
            if ((string?)hit?["type"] != "song" || result is null)
            {
                continue;
            }
            var foundTitle = Normalize((string?)result["title"] ?? string.Empty);
            var foundArtist = Normalize((string?)result["primary_artist"]?["name"] ?? string.Empty);
            if (foundTitle == wantedTitle && foundArtist.Length > 0
                && (foundArtist.Contains(wantedArtist) || wantedArtist.Contains(foundArtist)))
            {
                songs.Add(ToSong(result));
            }
        }
        return songs;
    }

    /// <summary>Reads songs/{id}, then its lyrics from the song page. Null when Genius has no such song.</summary>
    public async Task<Song?> GetSongById(ulong id)
    {
        var reply = await GetApiAsync("songs/" + id);
        var node = reply?["response"]?["song"];
        if (node is null)
        {
            return null;
        }

        var song = ToSong(node);
        if (!string.IsNullOrEmpty(song.Url))
        {
            song.Lyrics = await GetLyricsAsync(song.Url);
        }
        return song;
    }

    private async Task<JsonNode?> GetApiAsync(string pathAndQuery)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl.TrimEnd('/') + "/" + pathAndQuery);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        using var response = await _httpClient.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    private static Song ToSong(JsonNode node)
    {
        return new Song
        {
            Id = (int)node["id"]!,
            FullTitle = (string?)node["full_title"],
            AlbumArt = (string?)node["album"]?["cover_art_url"] ?? (string?)node["song_art_image_url"],
            Url = (string?)node["url"],
        };
    }

    /// <summary>
    /// The lyrics are split over several container divs; &lt;br&gt; becomes a new line and parts
    /// marked data-exclude-from-selection (headers, ads) are skipped. Null when the page has none.
    /// </summary>
    private static async Task<string?> GetLyricsAsync(string url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0 (compatible; lyrics-reader)");
        using var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var document = new HtmlDocument();
        document.LoadHtml(await response.Content.ReadAsStringAsync());
        var containers = document.DocumentNode.SelectNodes("//div[contains(@class,'Lyrics__Container')]");
        if (containers is null)
        {
            return null;
        }

        var text = new StringBuilder();
        foreach (var container in containers)
        {
            if (text.Length > 0)
            {
                text.Append('\n');
            }
            AppendText(container, text);
        }
        var lyrics = text.ToString().Trim();
        return lyrics.Length > 0 ? lyrics : null;
    }

    private static void AppendText(HtmlNode node, StringBuilder text)
    {
        foreach (var child in node.ChildNodes)
        {
            if (child.NodeType == HtmlNodeType.Text)
            {
                text.Append(HtmlEntity.DeEntitize(child.InnerText));
            }
            else if (child.Name == "br")
            {
                text.Append('\n');
            }
            else if (child.NodeType == HtmlNodeType.Element && child.GetAttributeValue("data-exclude-from-selection", "") != "true")
            {
                AppendText(child, text);
            }
        }
    }

    /// <summary>Lower case, without bracketed parts, "feat." tails and punctuation.</summary>
    private static string Normalize(string value)
    {
        value = Regex.Replace(value.ToLowerInvariant(), @"\([^)]*\)|\[[^\]]*\]", " ");
        value = Regex.Replace(value, @"\s(feat|ft|featuring)\.?\s.*$", " ");
        value = Regex.Replace(value, @"[^\p{L}\p{N}]+", " ");
        return value.Trim();
    }
}
