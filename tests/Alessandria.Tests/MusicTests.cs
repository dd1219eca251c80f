using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Alessandria.Models.Context;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Services;
using Alessandria.Services.Libraries;
using GeniusLyrics.NET;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using static Alessandria.Tests.AppFactory;

namespace Alessandria.Tests;

/// <summary>
/// The music library on one-second tones made by ffmpeg: "First Album" (mp3, flac) by Band One,
/// "Second Album" (ogg by Band Two, mp3 by a guest with a cover and Band Two as album artist), and
/// a file that is not audio at all.
/// </summary>
[Collection("app")]
public class MusicTests(AppFactory app)
{
    /// <summary>
    /// Static, so every test instance works in the same library folder that AppFactory gives for
    /// "Music".
    /// </summary>
    private static readonly string Music = LibraryPath("Music");
    /// <summary>
    /// Has one permit, so only one caller at a time checks and sets _ready. _ready is static, so
    /// the files are generated once per process and not once per test instance.
    /// </summary>
    private static readonly SemaphoreSlim _setup = new(1, 1);
    private static bool _ready;

    private async Task<HttpClient> Library()
    {
        // The client is signed in before setup, so it is ready even when another test already
        // built the library.
        var client = await app.SignedInClient();
        // The encoder writes synchronously, which Program allows on Kestrel.
        app.Server.AllowSynchronousIO = true;
        await _setup.WaitAsync();
        try
        {
            // Tests after the first skip the whole block and rely on the index it left.
            if (!_ready)
            {
                Tone("Band One/First Album/01 Hello.mp3", "title='Hello Song' -metadata artist='Band One' -metadata album='First Album' -metadata track=1");
                Tone("Band One/First Album/02 Second.flac", "title='Second Song' -metadata artist='Band One' -metadata album='First Album' -metadata track=2");
                Tone("Band Two/Second Album/01 Other.ogg", "title='Other Tune' -metadata artist='Band Two' -metadata album='Second Album' -metadata track=1");
                // The extra arguments add a second lavfi input, one 32x32 red frame, and map it as
                // a PNG attached picture. This gives only this track a cover, and the preview test
                // depends on that.
                Tone("Band Two/Second Album/02 Cover.mp3", "title='Cover Song' -metadata artist=Guest -metadata album_artist='Band Two' -metadata album='Second Album' -metadata track=2",
                    "-f lavfi -i color=c=red:s=32x32:d=1 -map 0 -map 1 -frames:v 1 -c:v png -disposition:v attached_pic");
                // It has the mp3 extension but holds text, so maintenance indexes it without tags.
                File.WriteAllText(Path.Combine(Music, "Broken.mp3"), "not audio");
                // Awaited while the semaphore is held, so no test can read the tracks before they
                // are indexed.
                await Maintain();
                // Set only after every step succeeded. If a Tone assertion throws, finally still
                // releases the permit and the next test tries the setup again.
                _ready = true;
            }
        }
        finally
        {
            _setup.Release();
        }
        return client;
    }

    /// <summary>
    /// Writes a one-second sine tone with ffmpeg at a path under Music and returns that full path.
    /// -y overwrites an existing file, and the forced-inspection test relies on this to retag the
    /// same file.
    /// </summary>
    private static string Tone(string relativePath, string metadata, string extra = "")
    {
        var path = Path.Combine(Music, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // extra sits between the input and the metadata, so its added input and its maps apply to
        // this output. Every single quote becomes a double quote, so title='Hello Song' reaches
        // ffmpeg as one argument.
        var arguments = $"-nostdin -v error -y -f lavfi -i sine=d=1 {extra} -metadata {metadata} \"{path}\"".Replace('\'', '"');
        // Standard error is redirected so it does not reach the test output. "-v error" keeps it
        // to real errors.
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", arguments) { RedirectStandardError = true })!;
        ffmpeg.WaitForExit();
        // A non-zero exit fails the calling test at the point where the file was made.
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }

    /// <summary>
    /// Polls up to 150 times, 100 ms apart (about 15 seconds), then checks once more. A timeout
    /// therefore fails with the final value.
    /// </summary>
    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 150 && !await condition(); i++) await Task.Delay(100);
        Assert.True(await condition());
    }

    /// <summary>
    /// Waits until Hangfire reports the job's state name as "Succeeded". A job that fails never
    /// reaches that state, so the wait runs out and Until's assertion fails.
    /// </summary>
    private static async Task Run(string jobId)
    {
        using var connection = JobStorage.Current.GetConnection();
        await Until(() => Task.FromResult(connection.GetStateData(jobId)?.Name == "Succeeded"));
    }

    /// <summary>
    /// Enqueues the maintenance job with the arguments null and false and returns only after it has
    /// succeeded.
    /// </summary>
    private static Task Maintain() => Run(BackgroundJob.Enqueue<MusicLibrary>(o => o.Maintain(null, false)));

    /// <summary>
    /// Anything other than 200 fails the test. Otherwise the body is parsed and its root element
    /// returned.
    /// </summary>
    private static async Task<JsonElement> Get(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Keeps the order of the API's reply. The query is appended as it stands, so "albumName=first
    /// album" is sent with its space.
    /// </summary>
    private static async Task<List<string>> Files(HttpClient client, string query = "") =>
        (await Get(client, "/api/musiclibrary/tracks?" + query)).EnumerateArray().Select(o => o.GetProperty("fileName").GetString()!).ToList();

    /// <summary>
    /// Keyed by file name. Nothing is removed from the dictionary, so Keys and Values come out in
    /// reply order, and the order assertions depend on this.
    /// </summary>
    private static async Task<Dictionary<string, JsonElement>> Tracks(HttpClient client) =>
        (await Get(client, "/api/musiclibrary/tracks")).EnumerateArray().ToDictionary(o => o.GetProperty("fileName").GetString()!);

    /// <summary>
    /// ToString turns a JSON number such as 1 into "1" and a string into its text, so every
    /// property compares as a string.
    /// </summary>
    private static async Task<string> Value(HttpClient client, string fileName, string property) =>
        (await Tracks(client)).TryGetValue(fileName, out var track) ? track.GetProperty(property).ToString() : null;

    /// <summary>
    /// Each step is a separate PUT. A rating stays within -1 and 1, so for example -1, -1, 1 ends
    /// at 0 from any start.
    /// </summary>
    private static async Task Rate(HttpClient client, string id, params int[] steps)
    {
        foreach (var step in steps)
        {
            (await client.PutAsync($"/api/musiclibrary/tracks/{id}/rating/{step}", null)).EnsureSuccessStatusCode();
        }
    }

    [Fact]
    public async Task Maintenance_reads_tags_and_streams_and_follows_renamed_and_deleted_files()
    {
        var client = await Library();
        var tracks = await Tracks(client);
        // The order is the API's: Band One's album, then Band Two's, then the broken file last.
        Assert.Equal(["01 Hello.mp3", "02 Second.flac", "01 Other.ogg", "02 Cover.mp3", "Broken.mp3"], tracks.Keys);
        var hello = tracks["01 Hello.mp3"];
        Assert.Equal(("Hello Song", "First Album", 1), (hello.GetProperty("title").GetString(), hello.GetProperty("albumName").GetString(), hello.GetProperty("number").GetInt32()));
        // Without an album-artist tag the album artist is the artist.
        Assert.Equal("Band One", hello.GetProperty("albumArtistName").GetString());
        // The guest track keeps its own artist but is filed under the album-artist tag.
        Assert.Equal(("Guest", "Band Two"), (tracks["02 Cover.mp3"].GetProperty("artistName").GetString(), tracks["02 Cover.mp3"].GetProperty("albumArtistName").GetString()));
        // Take(4) leaves out the broken file, which has no stream to describe.
        Assert.Equal(["mp3", "flac", "ogg", "mp3"], tracks.Values.Take(4).Select(o => o.GetProperty("streamDescriptor").GetProperty("container").GetString()));
        Assert.Equal(1, hello.GetProperty("streamDescriptor").GetProperty("durationSeconds").GetInt32());
        // A file TagLib cannot read stays in the index, untitled, and the others are read.
        Assert.Equal(JsonValueKind.Null, tracks["Broken.mp3"].GetProperty("title").ValueKind);

        // The bare album=Extra needs no quotes because the value has no space.
        var path = Tone("Extra/Moved.mp3", "album=Extra");
        await Maintain();
        var id = await Value(client, "Moved.mp3", "id");
        // The rename only changes the case of the file name. Keeping the same id shows that
        // maintenance treats the moved file as the same track and does not add a new one.
        File.Move(path, Path.Combine(Music, "Extra/MOVED.mp3"));
        await Maintain();
        Assert.Equal(id, await Value(client, "MOVED.mp3", "id"));
        File.Delete(Path.Combine(Music, "Extra/MOVED.mp3"));
        await Maintain();
        // After deletion and maintenance the track is gone from the index.
        Assert.DoesNotContain("MOVED.mp3", await Files(client));
    }

    [Fact]
    public async Task Forced_metadata_inspection_reads_tags_that_maintenance_thinks_unchanged()
    {
        var client = await Library();
        var path = Tone("Extra/Forced.mp3", "album=Before");
        await Maintain();
        await Until(async () => await Value(client, "Forced.mp3", "albumName") == "Before");
        // The tags are rewritten, and the old write time is then put back, so maintenance sees
        // nothing changed and keeps "Before".
        var written = File.GetLastWriteTime(path);
        Tone("Extra/Forced.mp3", "album=After");
        File.SetLastWriteTime(path, written);
        await Maintain();
        Assert.Equal("Before", await Value(client, "Forced.mp3", "albumName"));

        (await client.GetAsync("/api/musiclibrary/forcemetadatainspection")).EnsureSuccessStatusCode();
        // The forced inspection runs in the background, so the new tag is polled for.
        await Until(async () => await Value(client, "Forced.mp3", "albumName") == "After");
        // Removing the file and running maintenance restores the shared index for the other tests.
        File.Delete(path);
        await Maintain();
    }

    [Fact]
    public async Task Tracks_albums_artists_and_search_answer_from_the_index()
    {
        var client = await Library();
        // Take(4) because the untitled broken file is also listed.
        Assert.Equal(["01 Hello.mp3", "02 Second.flac", "01 Other.ogg", "02 Cover.mp3"], (await Files(client)).Take(4));
        // The lower-case album name still matches, so the filter ignores case.
        Assert.Equal(["01 Hello.mp3", "02 Second.flac"], await Files(client, "albumName=first album"));
        Assert.Equal(["01 Other.ogg", "02 Cover.mp3"], await Files(client, "artistName=band two"));
        Assert.Equal(["01 Hello.mp3"], await Files(client, "limit=1"));
        var id = await Value(client, "01 Other.ogg", "id");
        Assert.Equal(["01 Other.ogg"], await Files(client, $"id={id}"));
        Assert.Empty(await Files(client, "id=unknown"));
        // Random order still returns all five indexed files, including the broken one.
        Assert.Equal(5, (await Files(client, "random=true")).Count);

        // "N/A" stands in for the broken file's missing album, and the names come back sorted.
        Assert.Equal(["First Album", "N/A", "Second Album"], (await Get(client, "/api/musiclibrary/albums")).EnumerateArray().Select(o => o.GetString()));
        Assert.Equal(["Second Album"], (await Get(client, "/api/musiclibrary/albums?artistName=Band Two")).EnumerateArray().Select(o => o.GetString()));
        Assert.Equal(["Band One", "Band Two", "N/A"], (await Get(client, "/api/musiclibrary/artists")).EnumerateArray().Select(o => o.GetString()));
        // The reply is an object keyed by album artist, so Band Two maps to its single album.
        Assert.Equal("""["Second Album"]""", (await Get(client, "/api/musiclibrary/albumsbyartists")).GetProperty("Band Two").GetRawText());

        // The untitled track must not break the search.
        var found = (await Get(client, "/api/musiclibrary/search?query=second")).EnumerateArray().Select(o => (o.GetProperty("type").GetInt32(), o.GetProperty("value").GetString())).ToList();
        // Result type 0 carries an album name as its value, and type 2 carries a track id.
        Assert.Contains((0, "Second Album"), found);
        Assert.Contains((2, await Value(client, "02 Second.flac", "id")), found);
        Assert.Equal(0, (await Get(client, "/api/musiclibrary/search?query=nothing")).GetArrayLength());
    }

    [Fact]
    public async Task Playlists_of_the_profile_hold_the_tracks_added_to_them()
    {
        var client = await Library();
        var tracks = await Tracks(client);
        string Id(string fileName) => tracks[fileName].GetProperty("id").GetString();
        (await client.PostAsync("/api/musiclibrary/playlists", Json("""{"displayName":"Road"}"""))).EnsureSuccessStatusCode();
        // A second playlist with the same display name is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync("/api/musiclibrary/playlists", Json("""{"displayName":"Road"}"""))).StatusCode);
        var playList = (await Get(client, "/api/musiclibrary/playlists")).EnumerateArray().Single(o => o.GetProperty("displayName").GetString() == "Road").GetProperty("id").GetString();

        // Other.ogg is added twice. The next assertion shows it is still listed once.
        foreach (var fileName in new[] { "01 Other.ogg", "02 Second.flac", "01 Other.ogg" })
        {
            (await client.PostAsync($"/api/musiclibrary/playlists/{playList}/tracks/{Id(fileName)}", null)).EnsureSuccessStatusCode();
        }
        // Order() because the assertion does not depend on the order the playlist returns.
        Assert.Equal(["01 Other.ogg", "02 Second.flac"], (await Files(client, $"playListID={playList}")).Order());
        (await client.DeleteAsync($"/api/musiclibrary/playlists/{playList}/tracks/{Id("01 Other.ogg")}")).EnsureSuccessStatusCode();
        Assert.Equal(["02 Second.flac"], await Files(client, $"playListID={playList}"));

        (await client.DeleteAsync("/api/musiclibrary/playlists/unknown")).EnsureSuccessStatusCode();
        (await client.DeleteAsync($"/api/musiclibrary/playlists/{playList}")).EnsureSuccessStatusCode();
        // Checks the whole JSON text, so no playlist of that name is left.
        Assert.DoesNotContain("Road", (await Get(client, "/api/musiclibrary/playlists")).ToString());
    }

    [Fact]
    public async Task Ratings_step_within_minus_one_and_one_and_filter_the_tracks()
    {
        var client = await Library();
        var tracks = await Tracks(client);
        // Each sequence ends at the same value whatever rating an earlier test left: 1, 1 gives 1;
        // -1, -1, 1 gives 0; -1, -1 gives -1.
        await Rate(client, tracks["01 Hello.mp3"].GetProperty("id").GetString(), 1, 1);
        await Rate(client, tracks["02 Second.flac"].GetProperty("id").GetString(), -1, -1, 1);
        await Rate(client, tracks["01 Other.ogg"].GetProperty("id").GetString(), -1, -1);
        Assert.Equal(["1", "0", "-1"], (await Tracks(client)).Values.Take(3).Select(o => o.GetProperty("rating").ToString()));

        // Only the track rated 1 is high-rated. Cover and Broken sit at 0.
        Assert.Equal(["01 Hello.mp3"], await Files(client, "filterView=only-high-rated"));
        // The -1 track is excluded, while the track at 0 is kept.
        Assert.DoesNotContain("01 Other.ogg", await Files(client, "filterView=exclude-low-rated"));
        Assert.Contains("02 Second.flac", await Files(client, "filterView=exclude-low-rated"));
        // Rating filters do not apply to an album.
        Assert.Equal(["01 Other.ogg", "02 Cover.mp3"], await Files(client, "albumName=Second Album&filterView=only-high-rated"));
    }

    [Fact]
    public async Task Download_and_share_links_give_the_track_without_a_session()
    {
        var client = await Library();
        var id = await Value(client, "02 Second.flac", "id");
        var flac = File.ReadAllBytes(Path.Combine(Music, "Band One/First Album/02 Second.flac"));
        // The signed-in download returns the file's exact bytes.
        Assert.Equal(flac, await client.GetByteArrayAsync($"/api/musiclibrary/contentitems/{id}/download"));

        // This client has no session, so it can reach the file only through a share link.
        var anonymous = app.CreateClient();
        // The reply body is the link itself, which the anonymous client then fetches.
        var raw = await client.GetStringAsync($"/api/musiclibrary/contentitems/{id}/sharelink?raw=true");
        Assert.Equal(flac, await anonymous.GetByteArrayAsync(raw));
        // With raw=false the link serves an mp3 encoding and not the flac bytes. The ID3 header at
        // the start shows this.
        var encoded = await anonymous.GetAsync(await client.GetStringAsync($"/api/musiclibrary/contentitems/{id}/sharelink?raw=false"));
        Assert.Equal("audio/mpeg", encoded.Content.Headers.ContentType!.MediaType);
        Assert.Equal("ID3", Encoding.ASCII.GetString((await encoded.Content.ReadAsByteArrayAsync())[..3]));

        // A notAfter in the past gives a link that is already expired and answers 401.
        var expired = await client.GetStringAsync($"/api/musiclibrary/contentitems/{id}/sharelink?raw=true&notAfter=2020-01-01T00:00:00Z");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(expired)).StatusCode);
    }

    [Fact]
    public async Task Streams_give_raw_files_mp3_encodings_and_cover_previews()
    {
        var client = await Library();
        var tracks = await Tracks(client);
        string Url(string fileName, string kind) => tracks[fileName].GetProperty(kind).GetString();
        var ogg = File.ReadAllBytes(Path.Combine(Music, "Band Two/Second Album/01 Other.ogg"));
        // The raw stream is the ogg file byte for byte.
        Assert.Equal(ogg, await client.GetByteArrayAsync(Url("01 Other.ogg", "rawStreamUrl")));
        // The ogg's plain stream URL is re-encoded to mp3 and starts with an ID3 tag.
        var encoded = await client.GetAsync(Url("01 Other.ogg", "streamUrl"));
        Assert.Equal("audio/mpeg", encoded.Content.Headers.ContentType!.MediaType);
        Assert.Equal("ID3", Encoding.ASCII.GetString((await encoded.Content.ReadAsByteArrayAsync())[..3]));
        // A WMA track, whose container ffprobe names "asf", is converted too.
        var wma = Tone("Extra/Tune.wma", "title=Tune");
        await Maintain();
        var converted = await client.GetByteArrayAsync((await Tracks(client))["Tune.wma"].GetProperty("streamUrl").GetString());
        Assert.Equal("ID3", Encoding.ASCII.GetString(converted[..3]));
        // The WMA file is removed and maintenance rerun, so the shared index is unchanged.
        File.Delete(wma);
        await Maintain();
        // An mp3 streams as it is.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Music, "Band One/First Album/01 Hello.mp3")), await client.GetByteArrayAsync(Url("01 Hello.mp3", "streamUrl")));

        // Only Cover.mp3 has an attached picture. Its PNG is served as a JPEG preview.
        var preview = await client.GetAsync(Url("02 Cover.mp3", "previewImageUrl"));
        Assert.Equal("image/jpeg", preview.Content.Headers.ContentType!.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(Url("01 Hello.mp3", "previewImageUrl"))).StatusCode);
        // The stream URLs carry the session key from the request header. Swapping it out gives
        // 401, while a valid key with an unknown track gives 404.
        var sessionKey = client.DefaultRequestHeaders.GetValues("x-alessandria-sessionkey").Single();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(Url("01 Hello.mp3", "streamUrl").Replace(sessionKey, "wrong"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/streams/{sessionKey}/Track/unknown/Content")).StatusCode);
    }

    [Fact]
    public async Task Favourite_music_destinations_get_the_tracks_their_profile_rated_up()
    {
        var client = await Library();
        var tracks = await Tracks(client);
        string Id(string fileName) => tracks[fileName].GetProperty("id").GetString();
        // The device copies files into this folder under DataPath.
        var folder = Path.Combine(DataPath, "MusicDevice");
        (await client.PostAsync("/api/profiles/current/devices", Json("""{"name":"Player","pushMethod":"FILECOPY"}"""))).EnsureSuccessStatusCode();
        var device = (await Get(client, "/api/profiles/current")).GetProperty("devices").EnumerateArray().Single(o => o.GetProperty("name").GetString() == "Player").GetProperty("id").GetString();
        (await client.PutAsync($"/api/profiles/current/devices/{device}/favouriteMusicDestination/true", null)).EnsureSuccessStatusCode();
        // An edited device stays tied to its profile.
        (await client.PutAsync("/api/profiles/current/devices", Json($$$"""{"id":"{{{device}}}","name":"Player","pushMethod":"FILECOPY","favouriteMusicDestination":true,"diskQuotaInGB":1,"pushSettings":{"folderPath":{{{JsonSerializer.Serialize(folder)}}}}}"""))).EnsureSuccessStatusCode();

        await Rate(client, Id("01 Hello.mp3"), 1, 1);
        await Rate(client, Id("02 Cover.mp3"), 1, 1);
        await Rate(client, Id("02 Second.flac"), -1, -1, 1);
        await Rate(client, Id("01 Other.ogg"), -1, -1);
        // Adds an up-rating for Other.ogg from a different profile straight into the context.
        // Other.ogg is absent from the published files, so only the device's own profile's ratings
        // count.
        app.Services.GetRequiredService<Context>().Tracks.FindById(Id("01 Other.ogg"))!.ProfileRelations.Add(new ContentItemProfileRelation { ProfileId = "another-profile", Rating = 1 });
        // Publish runs as a Hangfire job and is awaited until it succeeds.
        await Run(BackgroundJob.Enqueue<MusicLibrary>(o => o.Publish(null)));

        var published = Directory.GetFiles(Path.Combine(folder, "MusicLibrary"), "*", SearchOption.AllDirectories).Select(o => Path.GetRelativePath(folder, o));
        // Only the two tracks this profile rated 1 are copied, laid out as
        // MusicLibrary/artist/album/file. Order() because directory listing order is not fixed.
        Assert.Equal(["MusicLibrary/Band One/First Album/01 Hello.mp3", "MusicLibrary/Band Two/Second Album/02 Cover.mp3"], published.Order());
        (await client.DeleteAsync($"/api/profiles/current/devices/{device}")).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Genius_lyrics_are_searched_set_by_id_and_looked_up_when_a_track_is_due()
    {
        var client = await Library();
        const string search = "/api/bridge/genius/trackbyartistandtitle?title=Hello Song&artist=Band One";
        Assert.Equal(0, (await Get(client, search)).GetArrayLength());

        var settings = app.Services.GetRequiredService<ConfigurationService>().Configuration.Integrations.GeniusLyrics;
        var (baseUrl, token) = (GeniusClient.BaseUrl, settings.Token);
        (GeniusClient.BaseUrl, settings.Token) = (Genius(), "test-token");
        try
        {
            Assert.Contains(2001, (await Get(client, search)).EnumerateArray().Select(o => o.GetProperty("id").GetInt32()));

            // The new write time makes maintenance treat the track as changed, which makes it due
            // for a lyrics lookup.
            File.SetLastWriteTime(Path.Combine(Music, "Band One/First Album/01 Hello.mp3"), DateTime.Now);
            await Maintain();
            await Until(async () => await Value(client, "01 Hello.mp3", "geniusLyricsId") == "2001");

            var id = await Value(client, "01 Hello.mp3", "id");
            (await client.PutAsync($"/api/musiclibrary/tracks/{id}/geniuslyricsid/2002", null)).EnsureSuccessStatusCode();
            Assert.EndsWith("/page/2002", await Value(client, "01 Hello.mp3", "geniusLyricsPageUrl"));
            // An id Genius does not know leaves the track as it was.
            (await client.PutAsync($"/api/musiclibrary/tracks/{id}/geniuslyricsid/9", null)).EnsureSuccessStatusCode();
            Assert.Equal("2002", await Value(client, "01 Hello.mp3", "geniusLyricsId"));
        }
        finally
        {
            (GeniusClient.BaseUrl, settings.Token) = (baseUrl, token);
        }
    }

    /// <summary>
    /// Answers as the Genius API documents its search and songs/{id} replies, and serves song pages,
    /// on a local port.
    /// </summary>
    private static string Genius()
    {
        // Binding port 0 makes the system pick a free port. The probe then releases it for the
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var baseUrl = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // Builds one song object whose url and art URL point back to this listener.
        string Song(int id, string artist) => $$$"""{"id":{{{id}}},"title":"Hello Song","full_title":"Hello Song by {{{artist}}}","url":"{{{baseUrl}}}page/{{{id}}}","song_art_image_url":"{{{baseUrl}}}art.jpg","primary_artist":{"id":{{{id}}},"name":"{{{artist}}}"}}""";
        // The loop never ends, so the listener serves requests for the rest of the process.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                // A search returns two hits, 2001 by Band One and 2003 by Somebody Else. path[7..]
                // skips "/songs/", so "/songs/2002" gives song 2002. Any other song id, such as 9,
                // gets no body.
                var body = path == "/search" ? $$$"""{"meta":{"status":200},"response":{"hits":[{"index":"song","type":"song","result":{{{Song(2001, "Band One")}}}},{"index":"song","type":"song","result":{{{Song(2003, "Somebody Else")}}}}]}}"""
                    : path is "/songs/2001" or "/songs/2002" ? $$$"""{"meta":{"status":200},"response":{"song":{{{Song(int.Parse(path[7..]), "Band One")}}}}}"""
                    : path.StartsWith("/page/") ? """<html><body><div data-lyrics-container="true" class="Lyrics__Container-sc-1"><a href="#">First line</a><br/>Second line</div></body></html>"""
                    : null;
                // No body gives 404. Song pages are always 200. API paths need the Bearer
                // test-token header, or they get 401.
                context.Response.StatusCode = body == null ? 404 : path.StartsWith("/page/") || context.Request.Headers["Authorization"] == "Bearer test-token" ? 200 : 401;
                // A missing body is replaced by a 404 meta reply, so the client still gets JSON.
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? """{"meta":{"status":404}}"""));
                // Closing the response sends it and frees the listener for the next request.
                context.Response.Close();
            }
        });
        return baseUrl;
    }
}
