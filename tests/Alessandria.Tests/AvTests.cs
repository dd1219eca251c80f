/*
 * Runs the program's movie and show libraries end to end through its HTTP API, on tiny videos made
 * by ffmpeg with subtitle, nfo and image files beside them. Library builds that shared fixture
 * once per run behind a semaphore, runs the maintenance jobs through Hangfire, and then gives each
 * caller a newly signed-in client. Tests add their own files next to the shared ones and check
 * results both through the API and directly in the program's Context. WithTmdb points TMDbClient
 * at a local HttpListener and sets an API key for the length of one action, then restores both.
 * WithBasePath does the same for an extra library folder.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Services;
using Alessandria.Services.Libraries;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using static Alessandria.Tests.AppFactory;

namespace Alessandria.Tests;

/// <summary>
/// Movies and shows on small videos made by ffmpeg, with .nfo, poster and .srt files beside them.
/// </summary>
[Collection("app")]
public class AvTests(AppFactory app)
{
    /// <summary>
    /// No run of the tests reaches TMDB: a closed local port answers until a test serves TMDB's answers.
    /// </summary>
    [ModuleInitializer]
    internal static void NoRemoteTmdb() => TMDbLib.Client.TMDbClient.BaseUrl = "http://127.0.0.1:9/3/";

    /// <summary>
    /// These are the folders that AppFactory writes into the settings file, so files created here
    /// are the ones maintenance finds.
    /// </summary>
    private static readonly string Movies = LibraryPath("Movies"), Shows = LibraryPath("Shows");
    /// <summary>
    /// With a count of one, only one caller at a time can build the fixture.
    /// </summary>
    private static readonly SemaphoreSlim _prepared = new(1);
    /// <summary>
    /// Set only after both maintenance jobs have succeeded; later callers then skip straight to
    /// signing in.
    /// </summary>
    private static bool _ready;

    /// <summary>
    /// Runs ffmpeg from PATH with logging limited to errors and -y to overwrite existing output,
    /// waits for it to finish, and fails the test on any non-zero exit code. Standard error is
    /// redirected, so its text does not reach the test output.
    /// </summary>
    private static void Ffmpeg(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel error -y " + arguments) { RedirectStandardError = true });
        process!.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>
    /// A one-second h264/aac video; a fragmented MP4 carrying the encoder's comment streams as it is.
    /// </summary>
    private static void Video(string path, bool streamable = false)
    {
        // ffmpeg writes into an existing folder, so the parent folder is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The test pattern at 160x90 and ten frames a second and the sine tone are both cut to one
        // second by -t 1 and -shortest. 160x90 is why Alpha Film shows up under videoResolution=SD
        // and nothing shows up under FHD. When streamable is set, the movflags produce a
        // fragmented MP4 and the same text is also stored as the comment tag.
        Ffmpeg($"-f lavfi -i testsrc=size=160x90:rate=10 -f lavfi -i sine -t 1 -c:v libx264 -preset ultrafast -c:a aac -shortest {(streamable ? "-movflags frag_keyframe+empty_moov -metadata comment=frag_keyframe+empty_moov " : "")}\"{path}\"");
    }

    /// <summary>
    /// Writes a single red 60x90 frame, the 2:3 shape of a poster, in the format given by the
    /// path's extension.
    /// </summary>
    private static void Image(string path) => Ffmpeg($"-f lavfi -i color=c=red:size=60x90 -frames:v 1 \"{path}\"");

    /// <summary>
    /// Two cues, 0 to 0.9 s and 0.9 to 1 s, that fit inside the one-second videos. The subtitle
    /// test expects this exact text back from raw requests.
    /// </summary>
    private const string Srt = "1\n00:00:00,000 --> 00:00:00,900\nHello, world\n\n2\n00:00:00,900 --> 00:00:01,000\nBye\n";

    /// <summary>
    /// Enqueues the job on the program's Hangfire storage and polls its state every 100 ms, up to
    /// 300 times (about 30 s), until it is Succeeded or Failed. A job that fails, or is still
    /// running when polling stops, fails the test.
    /// </summary>
    private static async Task RunJob<T>(Expression<Action<T>> job)
    {
        var id = BackgroundJob.Enqueue(job);
        using var connection = JobStorage.Current.GetConnection();
        string? state = null;
        for (var i = 0; i < 300 && state is not ("Succeeded" or "Failed"); i++)
        {
            await Task.Delay(100);
            // GetStateData can be null before the job has a state; state then stays null and
            // polling continues.
            state = connection.GetStateData(id)?.Name;
        }
        Assert.Equal("Succeeded", state);
    }

    /// <summary>
    /// Passes null and false as Maintain's two arguments inside a job expression. Hangfire builds
    /// the T instance itself when the job runs.
    /// </summary>
    private static Task Maintain<T>() where T : BaseLibrary => RunJob<T>(o => o.Maintain(null!, false));

    /// <summary>
    /// Fails unless the reply is 200. The JsonDocument is never disposed, so the returned element
    /// stays readable after this method returns.
    /// </summary>
    private static async Task<JsonElement> Get(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Returns the title of each item in a page's currentPage array, in the order the server sent
    /// them.
    /// </summary>
    private static string[] Titles(JsonElement page) => page.GetProperty("currentPage").EnumerateArray().Select(o => o.GetProperty("title").GetString()!).ToArray();

    /// <summary>
    /// Checks the condition up to 100 times, 100 ms apart (about 10 s), then asserts it one last
    /// time, so a condition that becomes true on the final wait still passes.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>
    /// Resolved from the program's own services, so the tests see the same index the API serves,
    /// without going through HTTP.
    /// </summary>
    private Context Context => app.Services.GetRequiredService<Context>();

    /// <summary>
    /// Single throws unless exactly one movie has this file name, so every file name these tests
    /// use must be unique across the whole run.
    /// </summary>
    private string MovieId(string fileName) => Context.Movies.Single(o => o.FileName == fileName).Id;

    private string ShowId(string folderName) => Context.Shows.Single(o => o.FolderName == folderName).Id;

    /// <summary>
    /// Searches the episodes of every show. S01E01.mp4 in Second Show and S01E01.mkv in Third Show
    /// differ only by extension, which keeps both names unique.
    /// </summary>
    private string EpisodeId(string fileName) => Context.Shows.SelectMany(o => o.ContentItems).Single(o => o.FileName == fileName).Id;

    /// <summary>
    /// Two movies and two shows of two episodes each, maintained once for the whole run.
    /// </summary>
    private async Task<HttpClient> Library()
    {
        // As Kestrel in the program: the stream encoder and the subtitle result write synchronously.
        app.Server.AllowSynchronousIO = true;
        // The semaphore is taken before _ready is checked, so two callers cannot both build the
        // fixture.
        await _prepared.WaitAsync();
        try
        {
            if (!_ready)
            {
                // Alpha is an MKV with an SRT beside it. Beta is a streamable MP4 with a "-poster"
                // image, which later gives the cached _preview.jpg.
                Video(Path.Combine(Movies, "Alpha.Film", "Alpha.Film.mkv"));
                File.WriteAllText(Path.Combine(Movies, "Alpha.Film", "Alpha.Film.srt"), Srt);
                Video(Path.Combine(Movies, "Beta_Film", "Beta_Film.mp4"), streamable: true);
                Image(Path.Combine(Movies, "Beta_Film", "Beta_Film-poster.jpg"));

                var first = Path.Combine(Shows, "First Show");
                Video(Path.Combine(first, "First Show - 1x01 - Pilot.mkv"));
                // The second episode is a byte copy of the first, so only its file name tells them
                // apart; the show test expects "Next" to come from that name.
                File.Copy(Path.Combine(first, "First Show - 1x01 - Pilot.mkv"), Path.Combine(first, "First Show - 1x02 - Next.mkv"));
                File.WriteAllText(Path.Combine(first, "First Show - 1x01 - Pilot.srt"), Srt);
                // A URL line follows the closing XML tag. The show test still expects the title
                // "The First Show" and the year 2011 (from premiered) to be read from this file.
                File.WriteAllText(Path.Combine(first, "tvshow.nfo"), "<?xml version=\"1.0\"?>\n<tvshow><title>The First Show</title><premiered>2011-04-17</premiered></tvshow>\nhttps://example.org/show/1");
                Image(Path.Combine(first, "poster.jpg"));
                var season = Path.Combine(Shows, "Second Show", "Season 1");
                Video(Path.Combine(season, "S01E01.mp4"), streamable: true);
                File.Copy(Path.Combine(season, "S01E01.mp4"), Path.Combine(season, "S01E02.mp4"));
                // Only the first Second Show episode has an nfo. The tests expect its title
                // "Opening" and its plot from it, and "Opening" is also what the show search
                // finds.
                File.WriteAllText(Path.Combine(season, "S01E01.nfo"), "<episodedetails><title>Opening</title><season>1</season><episode>1</episode><plot>It starts.</plot></episodedetails>");

                // Movies are maintained before shows. _ready is set only after both jobs succeed,
                // because Maintain throws through Assert otherwise.
                await Maintain<MovieLibrary>();
                await Maintain<ShowLibrary>();
                _ready = true;
            }
        }
        finally
        {
            // Released in finally, so a failure while building does not leave later callers
            // waiting forever on the semaphore.
            _prepared.Release();
        }
        // Each call signs in again and returns a new client carrying its own session key header.
        return await app.SignedInClient();
    }

    /// <summary>
    /// Serves TMDB's documented answers on 127.0.0.1 while the action runs, with an API key set.
    /// </summary>
    private async Task WithTmdb(Func<string, string?> answer, Func<Task> action)
    {
        // Binding to port 0 makes the system choose a free port; the port is read and the socket
        // released so that HttpListener can take it.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        // Disposing the listener when this method returns stops it, and that ends the serving loop
        // below.
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The answer function receives the path and query, for example
                // "/3/movie/10378?api_key=test-key&language=it&append_to_response=credits%2Cimages".
                // A null answer becomes a 404 with TMDB's status_code 34 body.
                var body = answer(context.Request.Url!.PathAndQuery);
                context.Response.StatusCode = body == null ? 404 : 200;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? """{"status_code":34}"""));
                context.Response.Close();
            }
        });
        // The API key is held on the shared configuration object, so it is changed in place, and
        // the old value is kept to put back afterwards.
        var tmdb = app.Services.GetRequiredService<ConfigurationService>().Configuration.Integrations.Tmdb;
        var key = tmdb.ApiKey;
        tmdb.ApiKey = "test-key";
        // The URL keeps the "/3/" segment because TMDbClient appends each request path to BaseUrl,
        // so the answer function sees paths such as "/3/search/movie?...".
        TMDbLib.Client.TMDbClient.BaseUrl = $"http://127.0.0.1:{port}/3/";
        try
        {
            await action();
        }
        finally
        {
            // Both the closed-port URL and the saved key are restored in finally, so a failing
            // action cannot leave later tests calling a stopped listener with a test key.
            NoRemoteTmdb();
            tmdb.ApiKey = key;
        }
    }

    /// <summary>
    /// A second base path of a library, for the time of the action.
    /// </summary>
    private async Task WithBasePath<T>(string path, Func<Task> action) where T : BaseLibrary
    {
        // The library reads its folders from a non-public LibraryFolderPaths property, reached
        // here by reflection, while the configuration keeps its own list. Distinct keeps a single
        // entry when both are the same List instance, so the path is added only once.
        var paths = app.Services.GetRequiredService<ConfigurationService>().Configuration.Paths;
        var lists = new[] { (List<string>)typeof(BaseLibrary).GetProperty("LibraryFolderPaths", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(app.Services.GetRequiredService<T>())!,
                            typeof(T) == typeof(MovieLibrary) ? paths.MovieLibraryFolderPaths : paths.ShowLibraryFolderPaths }.Distinct().ToList();
        lists.ForEach(o => o.Add(path));
        try
        {
            await action();
        }
        finally
        {
            // Removed in finally, so the extra base path does not stay in place when the action
            // fails.
            lists.ForEach(o => o.Remove(path));
        }
    }

    [Fact]
    public async Task Movie_maintenance_imports_the_black_hole_inspects_scrapes_and_reorganises()
    {
        var client = await Library();
        // A new movie folder with an Extras subfolder; that subfolder and its file must survive
        // the move to the renamed folder.
        var folder = Path.Combine(Movies, "Big.Buck.Test");
        Video(Path.Combine(folder, "Big.Buck.Test.mkv"));
        File.WriteAllText(Path.Combine(folder, "Big.Buck.Test.srt"), Srt);
        Directory.CreateDirectory(Path.Combine(folder, "Extras"));
        File.WriteAllText(Path.Combine(folder, "Extras", "notes.txt"), "kept");
        Directory.CreateDirectory(BlackHolePath("Movies"));
        // A copy named Dropped.Film.mkv goes into the black hole. After maintenance the black hole
        // is empty and the movie is indexed under the title "Dropped Film", with the dots turned
        // into spaces.
        File.Copy(Path.Combine(folder, "Big.Buck.Test.mkv"), Path.Combine(BlackHolePath("Movies"), "Dropped.Film.mkv"));
        var requests = new List<string>();

        // TMDB is answered only after a real wait, so the folder is reorganised in the same run
        // only when maintenance waits for the inspection.
        await WithTmdb(url =>
        {
            // answer runs on the listener's background task rather than on the test's, so the
            // recorded list is locked.
            lock (requests) requests.Add(url);
            Thread.Sleep(200);
            // Only a search whose query is "Big Buck Test" finds id 10378. Any other search, such
            // as one for Alpha Film, gets an empty result page, so those movies stay unmatched.
            if (url.StartsWith("/3/search/movie")) return url.Contains("query=Big%20Buck%20Test") ? """{"page":1,"results":[{"id":10378,"title":"Big Buck Bunny Jr.","release_date":"2008-05-30"}],"total_results":1}""" : """{"page":1,"results":[],"total_results":0}""";
            // Only the details of movie 10378 are answered; every other path gets null and so a
            // 404.
            return url.StartsWith("/3/movie/10378?") ? """
                {"id":10378,"title":"Big Buck Bunny Jr.","original_title":"Big Buck Bunny","tagline":"Not a bunny","overview":"A giant rabbit.","release_date":"2008-05-30",
                 "poster_path":null,"backdrop_path":null,"genres":[{"id":16,"name":"Animation"}],
                 "credits":{"cast":[],"crew":[{"job":"Director","name":"Sacha Goedegebure"},{"job":"Writer","name":"Ton Roosendaal"}]},"images":{"backdrops":[],"posters":[]}}
                """ : null;
        }, Maintain<MovieLibrary>);

        // The search is sent with language=it, and the details request asks for credits and images
        // as one escaped, comma-joined list. The exact string shows that no include_image_language
        // parameter is sent.
        Assert.Contains(requests, o => o.StartsWith("/3/search/movie?api_key=test-key&query=Big%20Buck%20Test&language=it"));
        Assert.Contains("/3/movie/10378?api_key=test-key&language=it&append_to_response=credits%2Cimages", requests);
        // The new folder name comes from the TMDB title plus the year of release_date, so "Big
        // Buck Bunny Jr." and 2008-05-30 give "Big Buck Bunny Jr. (2008)".
        var moved = Path.Combine(Movies, "Big Buck Bunny Jr. (2008)");
        Assert.False(Directory.Exists(folder));
        // The video, its first subtitle (as ".01.srt") and a new nfo take the new name, and an
        // alessandria.id file is added. Ordinal order puts the names starting with uppercase "B"
        // (0x42) before "alessandria.id" (0x61).
        Assert.Equal(["Big Buck Bunny Jr. (2008).01.srt", "Big Buck Bunny Jr. (2008).mkv", "Big Buck Bunny Jr. (2008).nfo", "alessandria.id"], Directory.GetFiles(moved).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(moved, "Extras", "notes.txt")));
        var nfo = File.ReadAllText(Path.Combine(moved, "Big Buck Bunny Jr. (2008).nfo"));
        // The director comes from the crew entry whose job is Director, and the year from
        // release_date.
        Assert.Contains("<director>Sacha Goedegebure</director>", nfo);
        Assert.Contains("<year>2008</year>", nfo);

        var movie = await Get(client, $"/api/movielibrary/contentitems/{MovieId("Big Buck Bunny Jr. (2008).mkv")}");
        Assert.Equal(10378, movie.GetProperty("tmdbId").GetInt32());
        // The genre names are returned joined into one string; with a single genre, that is just
        // "Animation".
        Assert.Equal("Animation", movie.GetProperty("genres").GetString());
        // The codec and the one-second duration come from the file's inspection, not from TMDB.
        Assert.Equal("h264", movie.GetProperty("streamDescriptor").GetProperty("videoCodec").GetString());
        Assert.Equal(1, movie.GetProperty("streamDescriptor").GetProperty("durationSeconds").GetInt32());
        Assert.Single(movie.GetProperty("subtitlesUrls").EnumerateArray());

        Assert.Empty(Directory.GetFiles(BlackHolePath("Movies")));
        Assert.Equal("Dropped Film", Context.Movies.Single(o => o.FileName == "Dropped.Film.mkv").Title);
        // Beta's poster image becomes a cached _preview.jpg under Cache/MovieLibrary/{movie id}.
        Assert.True(File.Exists(Path.Combine(Program.DataPath, "Cache", "MovieLibrary", MovieId("Beta_Film.mp4"), "_preview.jpg")));
    }

    [Fact]
    public async Task Show_maintenance_reads_nfo_files_names_images_subtitles_and_streams()
    {
        var client = await Library();
        var show = await Get(client, $"/api/showlibrary/containeritems/{ShowId("First Show")}");
        Assert.Equal("The First Show", show.GetProperty("title").GetString());
        // The year 2011 comes from the premiered date 2011-04-17 in tvshow.nfo.
        Assert.Equal(2011, show.GetProperty("year").GetInt32());
        Assert.Equal(2, show.GetProperty("episodeCount").GetInt32());
        Assert.True(File.Exists(Path.Combine(Program.DataPath, "Cache", "ShowLibrary", ShowId("First Show"), "_preview.jpg")));

        var episodes = await Get(client, $"/api/showlibrary/contentitems?containerItemId={ShowId("First Show")}");
        // Episode titles come from the part of each file name after "1x0N - ", in episode order.
        Assert.Equal(["Pilot", "Next"], Titles(episodes));
        var pilot = episodes.GetProperty("currentPage")[0];
        // "1x01" gives season 1, episode 1.
        Assert.Equal((1, 1), (pilot.GetProperty("season").GetInt32(), pilot.GetProperty("number").GetInt32()));
        Assert.True(pilot.GetProperty("hasSubtitles").GetBoolean());
        // "matroska,webm" is ffmpeg's format name for an MKV file.
        Assert.Equal("matroska,webm", pilot.GetProperty("streamDescriptor").GetProperty("container").GetString());

        var opening = await Get(client, $"/api/showlibrary/contentitems/{EpisodeId("S01E01.mp4")}");
        Assert.Equal("Opening", opening.GetProperty("title").GetString());
        Assert.Equal("It starts.", opening.GetProperty("plot").GetString());
        // The episode made with streamable set is a fragmented MP4, and it is reported as
        // streamable.
        Assert.True(opening.GetProperty("streamDescriptor").GetProperty("canStream").GetBoolean());
    }

    [Fact]
    public async Task Movie_library_statistics_lists_filters_and_search()
    {
        var client = await Library();
        Assert.Equal(Context.Movies.Count, (await Get(client, "/api/movielibrary/statistics")).GetProperty("contentItemsCount").GetInt32());
        Assert.NotEmpty((await Get(client, "/api/movielibrary/recent")).EnumerateArray());
        Assert.Equal(JsonValueKind.Array, (await Get(client, "/api/movielibrary/authors")).ValueKind);
        // Only Movies is listed here; the base path that WithBasePath adds is removed again at the
        // end of the action.
        Assert.Equal([Movies], (await Get(client, "/api/movielibrary/basepaths")).EnumerateArray().Select(o => o.GetString()));
        // Searching "alpha" finds only Alpha Film; the value of the result is the movie id.
        var found = (await Get(client, "/api/movielibrary/search?query=alpha")).EnumerateArray().Single();
        Assert.Equal(MovieId("Alpha.Film.mkv"), found.GetProperty("value").GetString());

        Assert.Contains("Alpha Film", Titles(await Get(client, "/api/movielibrary/contentitems?videoResolution=SD&pageSize=100")));
        Assert.Empty(Titles(await Get(client, "/api/movielibrary/contentitems?videoResolution=FHD")));
        // filterText matches "beta" against "Beta Film", whose title comes from Beta_Film with the
        // underscore turned into a space.
        Assert.Equal(["Beta Film"], Titles(await Get(client, "/api/movielibrary/contentitems?filterText=beta")));
        Assert.Equal(Context.Movies.Select(o => o.Title).OrderDescending(), Titles(await Get(client, "/api/movielibrary/contentitems?sortBy=Title DESC&pageSize=100")));
        Assert.Equal(Context.Movies.Count, Titles(await Get(client, $"/api/movielibrary/contentitems?basePath={Movies}&pageSize=100")).Length);
        var beta = $"/api/movielibrary/contentitems/{MovieId("Beta_Film.mp4")}/properties/title";
        (await client.PutAsync(beta, Json("null"))).EnsureSuccessStatusCode();
        // With Beta's title set to null, filtering on "al" must still answer and list only Alpha
        // Film. The title is then put back for the other tests.
        Assert.Equal(["Alpha Film"], Titles(await Get(client, "/api/movielibrary/contentitems?filterText=al")));
        (await client.PutAsync(beta, Json("\"Beta Film\""))).EnsureSuccessStatusCode();
        var page = await Get(client, "/api/movielibrary/contentitems?pageSize=1&pageNumber=1");
        Assert.Equal(Context.Movies.Count, page.GetProperty("count").GetInt32());
        // With pageSize=1, pageNumber=1 returns the second title in ascending order, so pages are
        // numbered from zero; count is still the total number of movies.
        Assert.Equal(Context.Movies.OrderBy(o => o.Title).ElementAt(1).Title, Titles(page).Single());
        // A resolution name that is not known is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/movielibrary/contentitems?videoResolution=Huge")).StatusCode);

        // The dictionary keys are the index's own movie objects, so rereading LastMetadataScan
        // later sees the program's updates. The forced inspection answers before the scans are
        // done, which is why Until waits for every value to change.
        var scanned = Context.Movies.ToDictionary(o => o, o => o.LastMetadataScan);
        (await client.GetAsync("/api/movielibrary/forcemetadatainspection")).EnsureSuccessStatusCode();
        await Until(() => scanned.All(o => o.Key.LastMetadataScan != o.Value));
    }

    [Fact]
    public async Task Movie_marks_properties_inspection_tmdb_id_devices_share_link_and_download()
    {
        var client = await Library();
        var id = MovieId("Alpha.Film.mkv");
        (await client.PutAsync($"/api/movielibrary/contentitems/{id}/completed/true", null)).EnsureSuccessStatusCode();
        // Marking the movie completed drops it from the not-seen view, and unmarking it brings it
        // back.
        Assert.DoesNotContain("Alpha Film", Titles(await Get(client, "/api/movielibrary/contentitems?filterView=not-seen&pageSize=100")));
        (await client.PutAsync($"/api/movielibrary/contentitems/{id}/completed/false", null)).EnsureSuccessStatusCode();
        Assert.Contains("Alpha Film", Titles(await Get(client, "/api/movielibrary/contentitems?filterView=not-seen&pageSize=100")));

        (await client.PutAsync($"/api/movielibrary/contentitems/{id}/properties/description", Json("\"A first film\""))).EnsureSuccessStatusCode();
        Assert.Equal("A first film", (await Get(client, $"/api/movielibrary/contentitems/{id}")).GetProperty("description").GetString());
        // Directors cannot be set through this property route; the request fails with 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PutAsync($"/api/movielibrary/contentitems/{id}/properties/directors", Json("\"Me\""))).StatusCode);

        (await client.GetAsync($"/api/movielibrary/contentitems/{id}/forcemetadatainspection")).EnsureSuccessStatusCode();
        // Without TMDB the id is kept and the NFO is written from what the index knows.
        (await client.PutAsync($"/api/movielibrary/contentitems/{id}/tmdbid/603", null)).EnsureSuccessStatusCode();
        Assert.Equal(603, (await Get(client, $"/api/movielibrary/contentitems/{id}")).GetProperty("tmdbId").GetInt32());
        Assert.Contains("<tmdbid>603</tmdbid>", File.ReadAllText(Path.Combine(Movies, "Alpha.Film", "Alpha.Film.nfo")));

        (await client.PostAsync("/api/profiles/current/devices", Json("""{"name":"Movie player","pushMethod":"FILECOPY"}"""))).EnsureSuccessStatusCode();
        // The device just added is the last one in the profile's list.
        var device = (await Get(client, "/api/profiles/current")).GetProperty("devices").EnumerateArray().Last().GetProperty("id").GetString();
        (await client.PostAsync($"/api/movielibrary/{id}/toDevice/{device}", null)).EnsureSuccessStatusCode();
        // Pushing the movie to a device puts it in the published view, and removing it from the
        // device takes it out again.
        Assert.Equal(["Alpha Film"], Titles(await Get(client, "/api/movielibrary/contentitems?filterView=published")));
        (await client.DeleteAsync($"/api/movielibrary/{id}/toDevice/{device}")).EnsureSuccessStatusCode();
        Assert.Empty(Titles(await Get(client, "/api/movielibrary/contentitems?filterView=published")));

        var link = await client.GetStringAsync($"/api/movielibrary/contentitems/{id}/sharelink?raw=true");
        // The anonymous client has no session key header, so the share link must work on its own;
        // with raw=true it serves the MKV file as it is.
        var anonymous = app.CreateClient();
        var shared = await anonymous.GetAsync(link);
        Assert.Equal("video/x-matroska", shared.Content.Headers.ContentType!.MediaType);

        var download = await client.GetByteArrayAsync($"/api/movielibrary/contentitems/{id}/download");
        // A download returns the exact bytes of the file on disk.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Movies, "Alpha.Film", "Alpha.Film.mkv")), download);
    }

    [Fact]
    public async Task Movie_moves_to_another_base_path_and_is_removed()
    {
        var client = await Library();
        // Gamma is created and maintained here, so moving and removing it does not disturb the
        // shared fixture.
        Video(Path.Combine(Movies, "Gamma.Film", "Gamma.Film.mkv"));
        await Maintain<MovieLibrary>();
        var id = MovieId("Gamma.Film.mkv");
        var other = Path.Combine(DataPath, "Libraries", "Other", "Movies");
        Directory.CreateDirectory(other);
        await WithBasePath<MovieLibrary>(other, async () =>
        {
            // DataPath is not one of the library's base paths, so the move fails with 500. The
            // other folder, added by WithBasePath, is accepted.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.PutAsync($"/api/movielibrary/contentitems/{id}/basepath/x", Json(JsonSerializer.Serialize(DataPath)))).StatusCode);
            (await client.PutAsync($"/api/movielibrary/contentitems/{id}/basepath/x", Json(JsonSerializer.Serialize(other)))).EnsureSuccessStatusCode();
            Assert.False(Directory.Exists(Path.Combine(Movies, "Gamma.Film")));
            // The whole movie folder moves, and the index records the new full path.
            Assert.Equal(Path.Combine(other, "Gamma.Film", "Gamma.Film.mkv"), Context.Movies.FindById(id)!.FullPath);

            Directory.Delete(Path.Combine(DataPath, "Cache", "MovieLibrary", id), true);
            (await client.DeleteAsync($"/api/movielibrary/contentitems/{id}")).EnsureSuccessStatusCode();
            // Deleting the movie removes its folder from disk and its entry from the index.
            Assert.False(Directory.Exists(Path.Combine(other, "Gamma.Film")));
            Assert.Null(Context.Movies.FindById(id));
        });
    }

    [Fact]
    public async Task Show_library_statistics_lists_search_and_inspection()
    {
        var client = await Library();
        var statistics = await Get(client, "/api/showlibrary/statistics");
        Assert.Equal(Context.Shows.Count, statistics.GetProperty("containerItemsCount").GetInt32());
        Assert.Equal(Context.Shows.Sum(o => o.ContentItems.Count), statistics.GetProperty("contentItemsCount").GetInt32());
        Assert.NotEmpty((await Get(client, "/api/showlibrary/recent")).EnumerateArray());
        // Shows have no authors, so that list is empty.
        Assert.Empty((await Get(client, "/api/showlibrary/authors")).EnumerateArray());
        Assert.Equal([Shows], (await Get(client, "/api/showlibrary/basepaths")).EnumerateArray().Select(o => o.GetString()));
        var found = (await Get(client, "/api/showlibrary/search?query=open")).EnumerateArray().Single();
        // An episode result shows the episode title, then the show's folder name in parentheses,
        // and its value is the episode id.
        Assert.Equal(("Opening (Second Show)", EpisodeId("S01E01.mp4")), (found.GetProperty("title").GetString(), found.GetProperty("value").GetString()));
        Assert.Equal(["The First Show"], Titles(await Get(client, "/api/showlibrary/containeritems?filterText=first")));
        Assert.Equal(Context.Shows.Count, Titles(await Get(client, $"/api/showlibrary/containeritems?basePath={Shows}")).Length);
        // pageSize limits the show list to one item.
        Assert.Equal(1, Titles(await Get(client, "/api/showlibrary/containeritems?pageSize=1")).Length);

        var scanned = Context.Shows.ToDictionary(o => o, o => o.LastMetadataScan);
        (await client.GetAsync("/api/showlibrary/forcemetadatainspection")).EnsureSuccessStatusCode();
        await Until(() => scanned.All(o => o.Key.LastMetadataScan != o.Value));
    }

    [Fact]
    public async Task Show_and_episode_marks_properties_inspection_devices_share_link_and_download()
    {
        var client = await Library();
        var showId = ShowId("First Show");
        var episodeId = EpisodeId("First Show - 1x02 - Next.mkv");
        (await client.PutAsync($"/api/showlibrary/containeritems/{showId}/completed/true", null)).EnsureSuccessStatusCode();
        // Marking the show completed makes the show itself seen.
        Assert.True((await Get(client, $"/api/showlibrary/containeritems/{showId}")).GetProperty("seen").GetBoolean());
        (await client.PutAsync($"/api/showlibrary/contentitems/{episodeId}/completed/false", null)).EnsureSuccessStatusCode();
        // Unmarking the one episode "Next" leaves it as the show's only not-seen episode.
        Assert.Equal(["Next"], Titles(await Get(client, $"/api/showlibrary/contentitems?containerItemId={showId}&filterView=not-seen")));
        (await client.PutAsync($"/api/showlibrary/containeritems/{showId}/completed/false", null)).EnsureSuccessStatusCode();
        // Unmarking the show resets its seen episode count to zero.
        Assert.Equal(0, (await Get(client, $"/api/showlibrary/containeritems/{showId}")).GetProperty("seenEpisodeCount").GetInt32());

        (await client.PutAsync($"/api/showlibrary/containeritems/{showId}/properties/description", Json("\"Pilots\""))).EnsureSuccessStatusCode();
        Assert.Equal("Pilots", (await Get(client, $"/api/showlibrary/containeritems/{showId}")).GetProperty("description").GetString());
        (await client.PutAsync($"/api/showlibrary/contentitems/{episodeId}/properties/title", Json("\"Renamed\""))).EnsureSuccessStatusCode();
        Assert.Equal("Renamed", (await Get(client, $"/api/showlibrary/contentitems/{episodeId}")).GetProperty("title").GetString());
        (await client.GetAsync($"/api/showlibrary/contentitems/{episodeId}/forcemetadatainspection")).EnsureSuccessStatusCode();
        // Forcing inspection of the episode brings back "Next" from its file name, replacing the
        // title "Renamed" that was set by hand.
        Assert.Equal("Next", (await Get(client, $"/api/showlibrary/contentitems/{episodeId}")).GetProperty("title").GetString());
        (await client.GetAsync($"/api/showlibrary/containeritems/{showId}/forcemetadatainspection")).EnsureSuccessStatusCode();

        (await client.PostAsync("/api/profiles/current/devices", Json("""{"name":"Show player","pushMethod":"FILECOPY"}"""))).EnsureSuccessStatusCode();
        var device = (await Get(client, "/api/profiles/current")).GetProperty("devices").EnumerateArray().Last().GetProperty("id").GetString();
        (await client.PostAsync($"/api/showlibrary/{showId}/toDevice/{device}", null)).EnsureSuccessStatusCode();
        Assert.Equal(["The First Show"], Titles(await Get(client, "/api/showlibrary/containeritems?filterView=published")));
        (await client.DeleteAsync($"/api/showlibrary/{showId}/toDevice/{device}")).EnsureSuccessStatusCode();
        Assert.Empty(Titles(await Get(client, "/api/showlibrary/containeritems?filterView=published")));

        var link = await client.GetStringAsync($"/api/showlibrary/contentitems/{episodeId}/sharelink");
        // A share link without raw also serves an anonymous client with 200.
        Assert.Equal(HttpStatusCode.OK, (await app.CreateClient().GetAsync(link)).StatusCode);
        var download = await client.GetByteArrayAsync($"/api/showlibrary/contentitems/{episodeId}/download");
        Assert.Equal(File.ReadAllBytes(Path.Combine(Shows, "First Show", "First Show - 1x02 - Next.mkv")), download);
    }

    [Fact]
    public async Task Show_and_episode_move_to_another_base_path_and_are_removed()
    {
        var client = await Library();
        var folder = Path.Combine(Shows, "Third Show");
        Video(Path.Combine(folder, "S01E01.mkv"));
        File.Copy(Path.Combine(folder, "S01E01.mkv"), Path.Combine(folder, "S01E02.mkv"));
        await Maintain<ShowLibrary>();
        var showId = ShowId("Third Show");
        // The ids are sorted by episode number, so episodeIds[1] is S01E02.
        var episodeIds = Context.Shows.FindById(showId)!.ContentItems.OrderBy(o => o.Number).Select(o => o.Id).ToList();
        var other = Path.Combine(DataPath, "Libraries", "Other", "Shows");
        Directory.CreateDirectory(other);
        await WithBasePath<ShowLibrary>(other, async () =>
        {
            // As with movies, DataPath is refused with 500 because it is not a base path.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.PutAsync($"/api/showlibrary/containeritems/{showId}/basepath/x", Json(JsonSerializer.Serialize(DataPath)))).StatusCode);
            (await client.PutAsync($"/api/showlibrary/containeritems/{showId}/basepath/x", Json(JsonSerializer.Serialize(other)))).EnsureSuccessStatusCode();
            Assert.False(Directory.Exists(folder));
            // After the show moves, the second episode's indexed path points to a file that
            // exists.
            Assert.True(File.Exists(Context.Shows.SelectMany(o => o.ContentItems).Single(o => o.Id == episodeIds[1]).FullPath));

            (await client.PutAsync($"/api/showlibrary/contentitems/{episodeIds[1]}/basepath/x", Json(JsonSerializer.Serialize(Shows)))).EnsureSuccessStatusCode();
            Assert.True(File.Exists(Path.Combine(Shows, "Third Show", "S01E02.mkv")));
            (await client.DeleteAsync($"/api/showlibrary/contentitems/{episodeIds[1]}")).EnsureSuccessStatusCode();
            Assert.False(File.Exists(Path.Combine(Shows, "Third Show", "S01E02.mkv")));
            // Without recursion, Directory.Delete throws unless the folder is empty, so this also
            // checks that deleting the episode left nothing behind.
            Directory.Delete(folder);

            // A show's subfolders are its seasons, however many.
            foreach (var season in new[] { "Season 1", "Season 2", "Season 3" }) Directory.CreateDirectory(Path.Combine(other, "Third Show", season));
            (await client.DeleteAsync($"/api/showlibrary/containeritems/{showId}")).EnsureSuccessStatusCode();
            // Deleting the show removes its folder together with all three season folders.
            Assert.False(Directory.Exists(Path.Combine(other, "Third Show")));
            Assert.Null(Context.Shows.FindById(showId));
        });
    }

    [Fact]
    public async Task Streams_serve_raw_files_with_ranges_and_encode_the_rest()
    {
        var client = await Library();
        // The session key is also the first path segment of every stream URL.
        var key = client.DefaultRequestHeaders.GetValues("x-alessandria-sessionkey").Single();
        var alpha = MovieId("Alpha.Film.mkv");
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/streams/{key}/Movie/{alpha}/Content?raw=true") { Headers = { Range = new RangeHeaderValue(0, null) } };
        var response = await client.SendAsync(request);
        // A raw request with an open range from 0 is answered with 206, and its Content-Range
        // length equals the file's size.
        Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
        Assert.Equal(new FileInfo(Path.Combine(Movies, "Alpha.Film", "Alpha.Film.mkv")).Length, response.Content.Headers.ContentRange!.Length);
        request = new HttpRequestMessage(HttpMethod.Get, $"/api/streams/{key}/Episode/{EpisodeId("S01E02.mp4")}/Content") { Headers = { Range = new RangeHeaderValue(10, 19) } };
        // The inclusive range 10 to 19 gives exactly 10 bytes of the raw MP4 episode.
        Assert.Equal(10, (await (await client.SendAsync(request)).Content.ReadAsByteArrayAsync()).Length);

        // An MKV cannot be streamed as it is: it goes through ffmpeg, whose video encoder needs
        // Intel QuickSync (absent here), to a fragmented MP4.
        response = await client.GetAsync($"/api/streams/{key}/Movie/{alpha}/Content");
        Assert.Equal("video/mp4", response.Content.Headers.ContentType!.MediaType);
        // The encoded result is offered under the original name, with the extension changed to
        // .mp4.
        Assert.Equal("Alpha.Film.mp4", response.Content.Headers.ContentDisposition!.FileName);

        // A wrong key in the path gives 401, and an unknown episode id gives 404.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync($"/api/streams/wrong/Movie/{alpha}/Content")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/streams/{key}/Episode/unknown/Content")).StatusCode);
    }

    [Fact]
    public async Task Subtitles_come_back_as_vtt_or_as_the_srt_on_disk()
    {
        var client = await Library();
        var key = client.DefaultRequestHeaders.GetValues("x-alessandria-sessionkey").Single();
        // Movie and episode links are checked the same way, with the item type in lowercase.
        foreach (var link in new[] { $"movie/{MovieId("Alpha.Film.mkv")}", $"episode/{EpisodeId("First Show - 1x01 - Pilot.mkv")}" })
        {
            var vtt = await client.GetAsync($"/api/streams/{key}/{link}/subtitles?index=0");
            Assert.Equal("text/vtt", vtt.Content.Headers.ContentType!.MediaType);
            // The WebVTT form adds the WEBVTT header, drops the cue numbers and writes the times
            // with dots instead of commas, for example "00:00:00,900" becoming "00:00:00.900".
            Assert.Equal("WEBVTT\n\n00:00:00.000 --> 00:00:00.900\nHello, world\n\n00:00:00.900 --> 00:00:01.000\nBye\n", (await vtt.Content.ReadAsStringAsync()).ReplaceLineEndings("\n"));
            // raw=1 returns the SRT file's own text.
            Assert.Equal(Srt, (await client.GetStringAsync($"/api/streams/{key}/{link}/subtitles?index=0&raw=1")).ReplaceLineEndings("\n"));
            // Each item has only one subtitle, so index 1 is not found.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/streams/{key}/{link}/subtitles?index=1")).StatusCode);
        }
        // A wrong key in the path gives 401 for subtitles as well.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync($"/api/streams/wrong/movie/{MovieId("Alpha.Film.mkv")}/subtitles?index=0")).StatusCode);
    }
}
