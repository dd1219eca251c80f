// Stand-in for the GeniusLyrics.NET package (not served by any registry): only the members this project calls.
namespace GeniusLyrics.NET.Models.SearchSong;

/// <summary>
/// A Genius song. Lyrics is filled only by GeniusClient.GetSongById. The project returns these to
/// its web client as they are, so the names stay plain (id, fullTitle, albumArt, url, lyrics).
/// </summary>
public class Song
{
    public int Id { get; set; }
    public string FullTitle { get; set; }
    public string AlbumArt { get; set; }
    public string Url { get; set; }
    public string Lyrics { get; set; }
}
