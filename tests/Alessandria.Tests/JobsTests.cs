/*
 * Drives the Hangfire recurring jobs and the streaming endpoints against real files placed in the
 * library folders under AppFactory's data path. The helpers build sample media: Ffmpeg renders
 * test video, audio and images, Epub and Cbz write small archives, and Write makes any other file.
 * A test triggers a job through Run, waits on the shared Context with Until, and then checks
 * files, index entries, messages or pushes. Local HTTP and FTP servers answer in place of remote
 * endpoints. Most tests undo their folders and Context entries in finally blocks, because the
 * collection shares one server and one data folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Alessandria.Helpers;
using Alessandria.Models.Context;
using Alessandria.Models.Context.Books;
using Alessandria.Models.Context.Comics;
using Alessandria.Models.Context.Monitoring;
using Alessandria.Models.Context.Movies;
using Alessandria.Models.Context.Music;
using Alessandria.Models.Context.Shows;
using Alessandria.Models.Context.System;
using Alessandria.Services;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement.Anonymous;
using FubarDev.FtpServer.FileSystem.DotNet;
using Hangfire;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using PushBulletSharp.Core;
using static Alessandria.Tests.AppFactory;

namespace Alessandria.Tests;

[Collection("app")]
public class JobsTests(AppFactory app)
{
    /// <summary>
    /// Resolved from the app's service provider on each access, so tests can add and remove index
    /// entries directly.
    /// </summary>
    private Context Context => app.Services.GetRequiredService<Context>();

    /// <summary>
    /// Runs a recurring job as the dashboard's "Trigger now" does, and waits for its final state.
    /// </summary>
    private static async Task<string> Run(string recurringJobId)
    {
        // TriggerJob enqueues a new run of the recurring definition and returns its job id. The
        // loop polls the state every 100 ms, up to 1200 times (about two minutes). It returns the
        // last state name read, which after a timeout may be null or a non-final state, so callers
        // compare the result with "Succeeded".
        var jobId = RecurringJob.TriggerJob(recurringJobId);
        using var connection = JobStorage.Current.GetConnection();
        string state = null;
        for (var i = 0; i < 1200 && state is not ("Succeeded" or "Failed"); i++)
        {
            await Task.Delay(100);
            state = connection.GetStateData(jobId)?.Name;
        }
        return state;
    }

    /// <summary>
    /// Same polling as in CoreTests but with 150 tries, about fifteen seconds.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 150 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    // ToList copies the list in one go, so jobs still adding messages don't break the enumeration.
    private List<Message> Errors() => Context.Messages.ToList().Where(o => o.Type == MessageTypes.Error).ToList();

    /// <summary>
    /// When no content is given, the file's own name is written, so each file gets distinct bytes.
    /// Returns the path so calls can be chained.
    /// </summary>
    private static string Write(string path, string content = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content ?? Path.GetFileName(path));
        return path;
    }

    /// <summary>
    /// Runs ffmpeg with the given input arguments and a quoted output path. -y overwrites an
    /// existing output, -nostdin stops ffmpeg from reading the console, and a non-zero exit code
    /// fails the test.
    /// </summary>
    private static string Ffmpeg(string path, string input)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var process = Process.Start("ffmpeg", $"-nostdin -loglevel error -y {input} \"{path}\"");
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return path;
    }

    /// <summary>
    /// The lavfi inputs are generated by ffmpeg itself. Video is one second of a 160x120 test
    /// pattern at 10 frames per second plus a sine tone; Audio is the tone alone.
    /// </summary>
    private const string Video = "-f lavfi -i testsrc=size=160x120:rate=10:duration=1 -f lavfi -i sine=duration=1";
    private const string Audio = "-f lavfi -i sine=duration=1";

    /// <summary>
    /// Writes a small EPUB: the mimetype entry first, container.xml pointing to content.opf, a
    /// package with title, creator, identifier and language, and one XHTML chapter in the spine.
    /// </summary>
    private static string Epub(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Entry(string name, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.NoCompression).Open());
            writer.Write(text);
        }
        Entry("mimetype", "application/epub+zip");
        Entry("META-INF/container.xml", """<?xml version="1.0"?><container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container"><rootfiles><rootfile full-path="content.opf" media-type="application/oebps-package+xml"/></rootfiles></container>""");
        Entry("content.opf", """<?xml version="1.0"?><package xmlns="http://www.idpf.org/2007/opf" version="2.0" unique-identifier="id"><metadata xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:title>Jobs Book</dc:title><dc:creator>Jobs Author</dc:creator><dc:identifier id="id">jobs</dc:identifier><dc:language>en</dc:language></metadata><manifest><item id="c1" href="c1.xhtml" media-type="application/xhtml+xml"/></manifest><spine><itemref idref="c1"/></spine></package>""");
        Entry("c1.xhtml", """<html xmlns="http://www.w3.org/1999/xhtml"><head><title>One</title></head><body><p>Hello</p></body></html>""");
        return path;
    }

    private static string Cbz(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Renders one 160x240 test frame to a uniquely named temporary JPEG, zips it as 001.jpg
        // and deletes the temporary file, so the archive holds a single page.
        var page = Ffmpeg(Path.Combine(DataPath, $"page-{Guid.NewGuid():N}.jpg"), "-f lavfi -i testsrc=size=160x240 -frames:v 1");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(page, "001.jpg");
        }
        File.Delete(page);
        return path;
    }

    /// <summary>
    /// Returns the sorted relative paths of all files below root, or an empty array when root is
    /// missing, so comparisons with expected lists don't depend on enumeration order.
    /// </summary>
    private static string[] Files(string root) => Directory.Exists(root)
        ? Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(o => Path.GetRelativePath(root, o)).Order().ToArray()
        : [];

    /// <summary>
    /// Deletes the named subfolder, recursively, from each of the five library roots where it
    /// exists.
    /// </summary>
    private static void DeleteFolders(string name)
    {
        foreach (var library in new[] { "Books", "Comics", "Movies", "Music", "Shows" })
        {
            if (Directory.Exists(Path.Combine(LibraryPath(library), name))) Directory.Delete(Path.Combine(LibraryPath(library), name), true);
        }
    }

    /// <summary>
    /// A local HTTP server standing in for a remote one: answer writes the response body.
    /// </summary>
    private static HttpListener Listen(out string baseUrl, Func<HttpListenerContext, string> answer)
    {
        // Binding a TcpListener to port 0 lets the operating system pick a free port. The port is
        // read, then released for the HttpListener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // Serves requests until the listener stops. answer runs before any body byte is written,
        // so it can still set headers such as ContentType. Once the listener is disposed,
        // GetContextAsync throws; the filter swallows only that case, which ends the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer(context)));
                    context.Response.Close();
                }
                catch (Exception) when (!listener.IsListening)
                {
                }
            }
        });
        return listener;
    }

    [Fact]
    public async Task MaintainAll_indexes_all_five_libraries()
    {
        // Creates one item per library under a JobsMaintain folder: an EPUB, a one-issue CBZ
        // series, a movie, a show with one episode in Season 01, and a FLAC track. Cleanup deletes
        // the folder from every library at once.
        var book = Epub(Path.Combine(LibraryPath("Books"), "JobsMaintain", "jobs.epub"));
        var series = Path.GetDirectoryName(Cbz(Path.Combine(LibraryPath("Comics"), "JobsMaintain", "JobsMaintain 001.cbz")));
        var movie = Ffmpeg(Path.Combine(LibraryPath("Movies"), "JobsMaintain", "Jobs.Maintain.mkv"), Video);
        var show = Path.Combine(LibraryPath("Shows"), "JobsMaintain");
        Ffmpeg(Path.Combine(show, "Season 01", "JobsMaintain.S01E01.mkv"), Video);
        var flac = Ffmpeg(Path.Combine(LibraryPath("Music"), "JobsMaintain", "Album", "01.flac"), Audio);
        // The full analysis measures the whole encoded output, as an encoder writing to a pipe gives it.
        var audio = app.Services.GetRequiredService<ConfigurationService>().Configuration.AudioStreaming;
        // The previous mode is saved and restored in finally, because the configuration object is
        // shared with the rest of the tests.
        var analysisMode = audio.StreamAnalysisMode;
        audio.StreamAnalysisMode = "full";
        // Encodes the same FLAC to MP3 at 192 kb/s on standard output and reads all of it into
        // memory. Its byte length is the size the track's stream descriptor must report.
        using var mp3 = Process.Start(new ProcessStartInfo("ffmpeg", $"-nostdin -loglevel error -f flac -i \"{flac}\" -f mp3 -vn -acodec libmp3lame -ab 192k -") { RedirectStandardOutput = true })!;
        var encoded = new MemoryStream();
        await mp3.StandardOutput.BaseStream.CopyToAsync(encoded);
        try
        {
            Assert.Equal("Succeeded", await Run("MaintainAll"));
            // Issues and episodes are added by the inspection that follows the scan.
            await Until(() => Context.Books.ToList().Any(o => o.FullPath == book)
                && Context.Series.ToList().Any(o => o.FullPath == series && o.ContentItems.Count == 1)
                && Context.Movies.ToList().Any(o => o.FullPath == movie)
                && Context.Shows.ToList().Any(o => o.FullPath == show && o.ContentItems.Count == 1));
            // Fails unless the analysis measured exactly the number of bytes ffmpeg produced with
            // the same settings.
            Assert.Equal(encoded.Length, Context.Tracks.ToList().Single(o => o.RelativePath == "JobsMaintain/Album/01.flac").StreamDescriptor.ConvertedForStreamingFileSize);
        }
        finally
        {
            audio.StreamAnalysisMode = analysisMode;
            DeleteFolders("JobsMaintain");
            // Removing the entries found by path keeps the shared index free of items whose files
            // the folder deletion above has removed.
            Context.Books.Remove(Context.Books.FirstOrDefault(o => o.FullPath == book));
            Context.Series.Remove(Context.Series.FirstOrDefault(o => o.FullPath == series));
            Context.Movies.Remove(Context.Movies.FirstOrDefault(o => o.FullPath == movie));
            Context.Shows.Remove(Context.Shows.FirstOrDefault(o => o.FullPath == show));
            Context.Tracks.Remove(Context.Tracks.FirstOrDefault(o => o.RelativePath.StartsWith("JobsMaintain/")));
        }
    }

    [Fact]
    public async Task PublishAll_puts_exactly_the_sent_items_on_an_FTP_and_a_FILECOPY_device()
    {
        // A profile of its own, so that no other test's devices or ratings take part.
        var admin = await app.SignedInClient();
        (await admin.PostAsync("/api/profiles", Json("""{"displayName":"Jobs"}"""))).EnsureSuccessStatusCode();
        // The new profile's key is expected to be "jobs". A linked identity with that key and a
        // password lets Login open a session for it.
        var profiles = JsonDocument.Parse(await admin.GetStringAsync("/api/profiles")).RootElement;
        var profileId = profiles.EnumerateArray().Single(o => o.GetProperty("key").GetString() == "jobs").GetProperty("id").GetString();
        (await admin.PostAsync($"/api/profiles/{profileId}/linkedidentities", Json("""{"key":"jobs","password":"pw"}"""))).EnsureSuccessStatusCode();
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add("x-alessandria-sessionkey", await Login(client, "jobs", "pw"));

        // One item of each library as a scan indexes them; the last book is over the 1 GB quota.
        string InLibrary(string library, string relativePath) => Write(Path.Combine(LibraryPath(library), "JobsPublish", relativePath));
        // Books are built directly, with paths, and added to the Context as a scan would add them.
        // Write fills each file with its own name.
        var books = new[] { "One.epub", "Two.epub", "Big.epub" }.Select(o => new Book { Title = o, FullPath = InLibrary("Books", o), RelativePath = $"JobsPublish/{o}" }).ToList();
        // SetLength grows Big.epub to 1 << 30 = 1,073,741,824 bytes. With the quota of 1 set on
        // both devices, the expected lists leave it out.
        using (var big = File.OpenWrite(books[2].FullPath)) big.SetLength(1L << 30);
        var series = new Series { Title = "JobsPublish", FullPath = Path.Combine(LibraryPath("Comics"), "JobsPublish"), RelativePath = "JobsPublish" };
        series.ContentItems.Add(new Issue { FullPath = InLibrary("Comics", "JobsPublish 001.cbz") });
        var movie = new Movie { Title = "Movie", FullPath = InLibrary("Movies", "Movie.mkv"), RelativePath = "JobsPublish/Movie.mkv" };
        var show = new Show { Title = "Show", FullPath = Path.Combine(LibraryPath("Shows"), "JobsPublish"), RelativePath = "JobsPublish" };
        show.ContentItems.Add(new Episode { FullPath = InLibrary("Shows", "Season 01/Show.S01E01.mkv") });
        var trackPath = Ffmpeg(Path.Combine(LibraryPath("Music"), "JobsPublish", "Album", "01.flac"), Audio);
        var track = new Track { FullPath = trackPath, RelativePath = "JobsPublish/Album/01.flac" };
        Context.Books.AddRange(books);
        Context.Series.Add(series);
        Context.Movies.Add(movie);
        Context.Shows.Add(show);
        Context.Tracks.Add(track);

        // What is on the devices and no longer sent goes away.
        var ftpRoot = Path.Combine(DataPath, "JobsFtp");
        var copyRoot = Path.Combine(DataPath, "JobsCopy");
        // Each device starts with a leftover old.mkv that no item points to. The expected file
        // lists don't include it, so publishing must delete it.
        Write(Path.Combine(ftpRoot, "Alessandria", "MovieLibrary", "Old", "old.mkv"));
        Write(Path.Combine(copyRoot, "MovieLibrary", "Old", "old.mkv"));

        var services = new ServiceCollection();
        // An in-process FTP server serves ftpRoot from disk on a port the system picks, and
        // NoValidation is registered to accept anonymous logins.
        services.Configure<DotNetFileSystemOptions>(o => o.RootPath = ftpRoot);
        services.Configure<FtpServerOptions>(o => (o.ServerAddress, o.Port) = ("127.0.0.1", 0));
        services.AddFtpServer(o => o.UseDotNetFileSystem().EnableAnonymousAuthentication());
        services.AddSingleton<IAnonymousPasswordValidator, NoValidation>();
        await using var ftp = services.BuildServiceProvider();
        await ftp.GetRequiredService<IFtpServerHost>().StartAsync(CancellationToken.None);
        try
        {
            // The actual port is known only after StartAsync, so it is read here and written into
            // the FTP device's URL.
            var port = ftp.GetRequiredService<IFtpServer>().Port;
            (await client.PostAsync("/api/profiles/current/devices", Json($$$"""{"name":"JobsFtp","pushMethod":"FTP","diskQuotaInGB":1,"favouriteMusicDestination":true,"pushSettings":{"ftpUrl":"ftp://127.0.0.1:{{{port}}}"}}"""))).EnsureSuccessStatusCode();
            (await client.PostAsync("/api/profiles/current/devices", Json($$$"""{"name":"JobsCopy","pushMethod":"FILECOPY","diskQuotaInGB":1,"favouriteMusicDestination":true,"convertAudioToMp3":true,"pushSettings":{"folderPath":"{{{copyRoot}}}"}}"""))).EnsureSuccessStatusCode();
            // Maps device names to their server-assigned ids, for the toDevice calls and the later
            // device removals.
            var devices = JsonDocument.Parse(await client.GetStringAsync("/api/profiles/current")).RootElement.GetProperty("devices").EnumerateArray()
                .ToDictionary(o => o.GetProperty("name").GetString(), o => o.GetProperty("id").GetString());
            foreach (var device in devices.Values)
            {
                // Every book (Big.epub included), the series, the movie and the show are sent to
                // both devices. The track is never sent this way; it only gets rating 1, and both
                // devices are marked as favourite music destinations.
                foreach (var item in books.Select(o => $"booklibrary/{o.Id}").Append($"comiclibrary/{series.Id}").Append($"movielibrary/{movie.Id}").Append($"showlibrary/{show.Id}"))
                {
                    (await client.PostAsync($"/api/{item}/toDevice/{device}", null)).EnsureSuccessStatusCode();
                }
            }
            (await client.PutAsync($"/api/musiclibrary/tracks/{track.Id}/rating/1", null)).EnsureSuccessStatusCode();

            // The files the FTP device must hold under its Alessandria folder: the sent items and
            // the rated track in their library folders, without Big.epub and without old.mkv.
            string[] published = ["BookLibrary/JobsPublish/One.epub", "BookLibrary/JobsPublish/Two.epub", "ComicLibrary/JobsPublish/JobsPublish 001.cbz",
                "MovieLibrary/JobsPublish/Movie.mkv", "MusicLibrary/JobsPublish/Album/01.flac", "ShowLibrary/JobsPublish/Season 01/Show.S01E01.mkv"];
            Assert.Equal("Succeeded", await Run("PublishAll"));
            Assert.Equal(published, Files(Path.Combine(ftpRoot, "Alessandria")));
            // The FILECOPY device converts audio to MP3, so the track must appear there as .mp3.
            // The list is sorted again to match the order Files returns.
            Assert.Equal(published.Select(o => o.Replace(".flac", ".mp3")).Order(), Files(copyRoot));

            foreach (var device in devices.Values)
            {
                (await client.DeleteAsync($"/api/booklibrary/{books[1].Id}/toDevice/{device}")).EnsureSuccessStatusCode();
            }
            // After Two.epub is taken off both devices, the next run must remove it from each.
            Assert.Equal("Succeeded", await Run("PublishAll"));
            Assert.Equal(published.Where(o => !o.Contains("Two")), Files(Path.Combine(ftpRoot, "Alessandria")));
            Assert.DoesNotContain("BookLibrary/JobsPublish/Two.epub", Files(copyRoot));

            // Maintenance drops the ids of devices that no profile holds any more.
            (await client.DeleteAsync($"/api/profiles/current/devices/{devices["JobsCopy"]}")).EnsureSuccessStatusCode();
            Assert.Equal("Succeeded", await Run("MaintainAll"));
            // After maintenance, only the JobsFtp id may remain in the items' ToDevices. The FTP
            // device is deleted from the profile right after.
            Assert.Equal(new[] { devices["JobsFtp"] }, books[0].ToDevices);
            Assert.Equal(new[] { devices["JobsFtp"] }, movie.ToDevices);
            (await client.DeleteAsync($"/api/profiles/current/devices/{devices["JobsFtp"]}")).EnsureSuccessStatusCode();
        }
        finally
        {
            // Stops the FTP server before its root folder is deleted.
            await ftp.GetRequiredService<IFtpServerHost>().StopAsync(CancellationToken.None);
            DeleteFolders("JobsPublish");
            Directory.Delete(ftpRoot, true);
            Directory.Delete(copyRoot, true);
            books.ForEach(Context.Books.Remove);
            Context.Series.Remove(series);
            Context.Movies.Remove(movie);
            Context.Shows.Remove(show);
            Context.Tracks.Remove(track);
        }
    }

    [Fact]
    public async Task Streams_take_a_session_key_an_api_key_or_a_share_token_for_that_item()
    {
        var client = await app.SignedInClient();
        // The movie file holds the text "movie", so every stream route can be checked by its body.
        // The second name carries an accented letter and quotes to check the Content-Disposition
        // header.
        var movie = new Movie { FullPath = Write(Path.Combine(LibraryPath("Movies"), "JobsStream", "Stream.mp4"), "movie"), RelativePath = "JobsStream/Stream.mp4" };
        var accented = new Movie { FullPath = Write(Path.Combine(LibraryPath("Movies"), "JobsStream", "Città \"1\".mp3"), "movie") };
        Context.Movies.AddRange([movie, accented]);
        var proposal = new ProposedDownload { Title = "Proxied" };
        Context.ProposedDownloads.Add(proposal);
        // Answers "image" as image/png for any path; it acts as the remote host of the proposal's
        // cover image.
        using var remote = Listen(out var remoteUrl, o => { o.Response.ContentType = "image/png"; return "image"; });
        try
        {
            // A share token is Base64: nearly every one holds a '/'.
            var link = "";
            // Requests up to 20 share links until one contains an escaped slash, so the route is
            // checked with a token whose '/' arrives encoded.
            for (var i = 0; i < 20 && !link.Contains("%2F"); i++)
            {
                link = await client.GetStringAsync($"/api/movielibrary/contentitems/{movie.Id}/sharelink?raw=true");
            }
            Assert.Contains("%2F", link);
            var anonymous = app.CreateClient();
            Assert.Equal("movie", await anonymous.GetStringAsync(link));
            // Replacing the movie id in the link with another id must give 401, so a token opens
            // only its own item.
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(link.Replace(movie.Id, "other"))).StatusCode);

            // The session key, or an API key containing '/' and '+' encoded by EscapeDataString,
            // must work as the first path segment of a stream URL. An unknown key gets 401.
            var sessionKey = client.DefaultRequestHeaders.GetValues("x-alessandria-sessionkey").Single();
            Assert.Equal("movie", await anonymous.GetStringAsync($"/api/streams/{sessionKey}/Movie/{movie.Id}/Content?raw=true"));
            var apiKey = Uri.EscapeDataString("jobs/stream+key");
            (await client.PostAsync("/api/profiles/current/apikeys", Json("""{"key":"jobs/stream+key"}"""))).EnsureSuccessStatusCode();
            Assert.Equal("movie", await anonymous.GetStringAsync($"/api/streams/{apiKey}/Movie/{movie.Id}/Content?raw=true"));
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"/api/streams/nokey/Movie/{movie.Id}/Content?raw=true")).StatusCode);
            // FileNameStar is the filename* parameter of Content-Disposition; the accented letter
            // and the quotes must come back unchanged.
            Assert.Equal("Città \"1\".mp3", (await anonymous.GetAsync($"/api/streams/{apiKey}/Movie/{accented.Id}/Content")).Content.Headers.ContentDisposition!.FileNameStar);

            proposal.ImageLink = $"{remoteUrl}cover.png";
            var encodedRemoteUrl = proposal.EncodedImageLink;
            // A URL that no proposal holds must get 404. The proposal's EncodedImageLink must be
            // fetched from the local server and passed through with its content type. Without a
            // valid key, the proxy must answer 401.
            Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync($"/api/streams/{apiKey}/proxy/{$"{remoteUrl}other.png".Base64Encode()}")).StatusCode);
            var proxied = await anonymous.GetAsync($"/api/streams/{apiKey}/proxy/{encodedRemoteUrl}");
            Assert.Equal("image/png", proxied.Content.Headers.ContentType!.MediaType);
            Assert.Equal("image", await proxied.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"/api/streams/nokey/proxy/{encodedRemoteUrl}")).StatusCode);
        }
        finally
        {
            DeleteFolders("JobsStream");
            Context.Movies.Remove(movie);
            Context.Movies.Remove(accented);
            Context.ProposedDownloads.Remove(proposal);
        }
    }

    [Fact]
    public async Task NotifyErrors_and_NotifyProposedDownloads_push_a_note()
    {
        var pushes = new List<string>();
        using var pushbullet = Listen(out var pushbulletUrl, o =>
        {
            // Records the Access-Token header followed by the request body, so one string shows
            // both the token and the note each push carried.
            lock (pushes) pushes.Add(o.Request.Headers["Access-Token"] + new StreamReader(o.Request.InputStream).ReadToEnd());
            o.Response.ContentType = "application/json";
            return """{"iden":"jobs"}""";
        });
        var settings = app.Services.GetRequiredService<ConfigurationService>().Configuration.Integrations.Pushbullet;
        var proposal = new ProposedDownload { Title = "Jobs proposal", UniqueId = "jobs", LibraryName = "ComicLibrary" };
        // PushBulletClient.BaseUrl is static. It is pointed at the local listener and restored in
        // finally, together with the Pushbullet settings.
        var baseUrl = PushBulletClient.BaseUrl;
        PushBulletClient.BaseUrl = pushbulletUrl;
        (settings.ApiKey, settings.BroadcastTo) = ("token", "jobs@example.com");
        try
        {
            // Broadcasting an exception creates an error message for NotifyErrors to push. Each
            // job runs to its final state before the next starts, and Assert.Collection expects
            // exactly two pushes, with the error note first.
            app.Services.GetRequiredService<MessageService>().Broadcast(new InvalidOperationException("jobs"));
            Assert.Equal("Succeeded", await Run("NotifyErrors"));
            Context.ProposedDownloads.Add(proposal);
            Assert.Equal("Succeeded", await Run("NotifyProposedDownloads"));
            Assert.Collection(pushes,
                o => Assert.Contains("""token{"type":"note","email":"jobs@example.com","title":"Errore",""", o),
                o => Assert.Contains("""token{"type":"note","email":"jobs@example.com","title":"Download proposti",""", o));
        }
        finally
        {
            (settings.ApiKey, settings.BroadcastTo, PushBulletClient.BaseUrl) = ("", "", baseUrl);
            Context.ProposedDownloads.Remove(proposal);
        }
    }

    [Fact]
    public async Task Update_finds_no_newer_version_and_ConsolidateUpdate_drops_older_ones()
    {
        // The manifest is a local file naming version 1.0.0, the version the app reports, so
        // Update must not download the 1.0.0 zip.
        var manifest = Write(Path.Combine(DataPath, "manifest.json"), """{"version":"1.0.0","url":"alessandria-1.0.0.zip"}""");
        Program.Configuration["UpdaterManifestUri"] = manifest;
        var updates = Path.Combine(DataPath, "Updates");
        // Update folders for 0.9.0 and 1.1.0 exist beforehand. ConsolidateUpdate must delete 0.9.0
        // and keep 1.1.0.
        Directory.CreateDirectory(Path.Combine(updates, "0.9.0"));
        Directory.CreateDirectory(Path.Combine(updates, "1.1.0"));

        Assert.Equal("Succeeded", await Run("Update"));
        Assert.False(File.Exists(Path.Combine(updates, "1.0.0.zip")));
        Assert.Equal("Succeeded", await Run("ConsolidateUpdate"));
        Assert.Equal(new[] { "1.1.0" }, Directory.GetDirectories(updates).Select(Path.GetFileName));
        Directory.Delete(updates, true);
    }

    [Fact]
    public async Task An_error_a_job_catches_reaches_the_messages_and_the_live_count()
    {
        var counts = new List<long>();
        // Connects to the hub as a client and records each MessagesCount value; the first value
        // received serves as the baseline.
        await using var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(app.Server.BaseAddress, "api/hub"), o => o.HttpMessageHandlerFactory = _ => app.Server.CreateHandler())
            .Build();
        connection.On<long>("MessagesCount", o => { lock (counts) counts.Add(o); });
        await connection.StartAsync();
        await Until(() => { lock (counts) return counts.Count > 0; });
        var before = counts.First();

        // The book library's inspection catches and broadcasts the error of a file that is no EPUB.
        var broken = Write(Path.Combine(LibraryPath("Books"), "JobsBroken", "broken.epub"), "not a book");
        try
        {
            // MaintainAll must still succeed. The failure must show only as an error message whose
            // payload holds "When inspecting", and the count sent to the hub must rise above the
            // baseline.
            Assert.Equal("Succeeded", await Run("MaintainAll"));
            Assert.Contains(Errors(), o => o.AdditionalPayload.Contains("When inspecting"));
            await Until(() => { lock (counts) return counts.Last() > before; });
        }
        finally
        {
            DeleteFolders("JobsBroken");
            Context.Books.Remove(Context.Books.FirstOrDefault(o => o.FullPath == broken));
        }
    }

    [Fact]
    public async Task RemoveOldBackups_deletes_backups_older_than_five_days()
    {
        // Both files follow the backup naming, but only the first has its creation time set six
        // days back.
        var old = Write(Path.Combine(Context.IndexesBackupDirectoryPath, "backup_jobs_old.tar.gz"));
        var recent = Write(Path.Combine(Context.IndexesBackupDirectoryPath, "backup_jobs_recent.tar.gz"));
        File.SetCreationTime(old, DateTime.Now.AddDays(-6));

        // The job must delete the six-day-old file and keep the recent one, which the test then
        // deletes itself.
        Assert.Equal("Succeeded", await Run("RemoveOldBackups"));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        File.Delete(recent);
    }

    [Fact]
    public async Task ClearVolatileCache_drops_issue_pages_older_than_a_week()
    {
        // Creates two folders in the issue-page cache. Only the one dated eight days back is older
        // than a week, so only that one must be deleted.
        var cache = Path.Combine(DataPath, "Cache", "Volatile", "ServeIssuePageImage");
        var old = Directory.CreateDirectory(Path.Combine(cache, "jobs-old")).FullName;
        var recent = Directory.CreateDirectory(Path.Combine(cache, "jobs-recent")).FullName;
        Directory.SetCreationTime(old, DateTime.Now.AddDays(-8));

        Assert.Equal("Succeeded", await Run("ClearVolatileCache"));
        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(recent));
        Directory.Delete(recent);
    }
}
