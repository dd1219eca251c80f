/*
 * Integration tests that drive the comic library against real archives built on disk. Helpers
 * write .cbz, .pdf and solid .cb7 files into the library and black-hole folders, run the Hangfire
 * maintenance job, and then poll the index until it matches the files. Each test then calls the
 * HTTP API through a signed-in client and checks the index objects, the files on disk and the
 * cache folders. One shared library is built once, guarded by a static flag, and reused by several
 * tests. LocalSite swaps the process-wide default proxy for a loopback server, so outgoing HTTP
 * calls get scripted answers.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Models.Context.Comics;
using Alessandria.Services;
using Alessandria.Services.Libraries;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using static Alessandria.Tests.AppFactory;

namespace Alessandria.Tests;

/// <summary>
/// The comic library on real .cbz, .pdf and solid .cb7 files made at test time. Shared series
/// (Saga, Batman, Spawn) are only read; tests that move or delete make their own series.
/// </summary>
[Collection("app")]
public class ComicsTests(AppFactory app)
{
    /// <summary>
    /// Roots come from the statically imported AppFactory path helpers for the "Comics" kind. Every
    /// folder the tests create lives under one of these two roots.
    /// </summary>
    private static readonly string Library = LibraryPath("Comics");
    private static readonly string BlackHole = BlackHolePath("Comics");
    private static readonly string SagaFolder = Path.Combine(Library, "Saga (2012)");
    /// <summary>
    /// This flag is static because xUnit creates a new instance for each test. It records that
    /// SharedLibrary has already built and indexed the shared series, so later tests skip that
    /// work.
    /// </summary>
    private static bool _shared;

    // A solid 7z (one block) holding two 64x96 JPEGs, made with 7-Zip: no served .NET library writes 7z.
    private const string SolidCb7 = "N3q8ryccAAQdcnTKJAEAAAAAAAAhAAAAAAAAACDrnBDgAoUAvF0Af7Yb7fCEQFjjkd4QJ1aKHI7SNmcaCCKrueh9Vp6HlD8xqs7XRksvQrdHvllDe7VfV+0Dsr64NqTXnBczzJBiTo0BzArgrT5uDlNqjf0R1d/bNjDgGR6BY57LTkNTSGKRq0l0FkoIJDfZSMBCC5FTmijUDRm0tp32fFjGfDO40UnR+8YYYWuoq7fO0CHcy7PbOio4BIigBkjFgpPWJPJtGe5JfGAwtseMmngHBREYUZhOHW89yH2oIfdcgwoAAACBMweuD9UxKTIXJNP+s3AYgUAeTl+tEwZsCVHac2rxqmEVDC2V8/52NC9kh3/t03JXtqy7VNYDDl4SZckPjPTvadGFmhTh5hK1/LxOMQRG5xgfaMYX5/WAAn5MAAAAFwaAxAEJYAAHCwEAASMDAQEFXQAQAAAMbgoB0v643wAA";

    /// <summary>
    /// The context is resolved from the app's services on every access rather than held in a field.
    /// </summary>
    private Context Index => app.Services.GetRequiredService<Context>();

    /// <summary>
    /// Returns null when no series has exactly this folder path. Until conditions rely on that null
    /// to keep waiting for a series to appear.
    /// </summary>
    private Series SeriesAt(string folderPath) => Index.Series.FirstOrDefault(o => o.FullPath == folderPath);

    /// <summary>
    /// Searches the issues of every series, the black hole included, and matches on the exact full
    /// path. Returns null when the file is not indexed.
    /// </summary>
    private Issue IssueAt(string filePath) => Index.Series.SelectMany(o => o.ContentItems).FirstOrDefault(o => o.FullPath == filePath);

    /// <summary>
    /// Builds a solid-colour 64x96 JPEG at quality 80, with the shade varying the red channel.
    /// Later assertions check pages, previews and thumbnails against these 64 and 96 pixel sizes.
    /// </summary>
    private static byte[] Jpeg(byte shade)
    {
        using var bitmap = new SKBitmap(64, 96);
        bitmap.Erase(new SKColor(shade, 90, 160));
        using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 80);
        return data.ToArray();
    }

    /// <summary>
    /// Writes a .cbz whose entries are named 000.jpg, 001.jpg and so on, each a JPEG with a
    /// different shade (0, 40, 80...).
    /// </summary>
    private static void Cbz(string path, int pages)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The existing file is removed first because ZipArchiveMode.Create opens the path with
        // CreateNew, which throws if the file already exists. This also lets SharedLibrary rebuild
        // its files after a failed run.
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        for (var i = 0; i < pages; i++)
        {
            using var entry = zip.CreateEntry($"{i:000}.jpg").Open();
            entry.Write(Jpeg((byte)(40 * i)));
        }
        // A zero-page archive still gets one text entry, so it is a valid zip that holds no image.
        // Tests use such files to check that a page-less issue is tolerated.
        if (pages == 0)
        {
            using var text = new StreamWriter(zip.CreateEntry("info.txt").Open());
            text.Write("no pages");
        }
    }

    /// <summary>
    /// Writes one PDF page per image, each JPEG drawn at 64x96 from the origin. Maintenance is
    /// expected to turn these pages back into .jpg entries of a .cbz.
    /// </summary>
    private static void Pdf(string path, int pages)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var document = new PdfDocument();
        for (var i = 0; i < pages; i++)
        {
            using var graphics = XGraphics.FromPdfPage(document.AddPage());
            using var image = XImage.FromStream(new MemoryStream(Jpeg((byte)(60 * i))));
            graphics.DrawImage(image, 0, 0, 64, 96);
        }
        document.Save(path);
    }

    /// <summary>
    /// Polls every 100 ms, making seconds * 10 attempts (300 with the default 30 s). It then
    /// asserts once more, so a timeout fails the test instead of returning quietly.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 30)
    {
        for (var i = 0; i < seconds * 10 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>
    /// Asserts a 200 answer before parsing, so an error page never reaches a JSON assertion.
    /// </summary>
    private static async Task<JsonElement> GetJson(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws on any non-2xx answer, which fails the test.
    /// </summary>
    private static async Task Ok(Task<HttpResponseMessage> call) => (await call).EnsureSuccessStatusCode();

    /// <summary>
    /// Returns the status without throwing, so tests can assert an expected error code.
    /// </summary>
    private static async Task<HttpStatusCode> Status(Task<HttpResponseMessage> call) => (await call).StatusCode;

    /// <summary>
    /// Polls Hangfire's job storage until the job's state is named "Succeeded". Missing state data
    /// counts as not yet. A failed job never matches, so Until times out.
    /// </summary>
    private async Task Succeeded(string jobId)
    {
        using var connection = app.Services.GetRequiredService<JobStorage>().GetConnection();
        await Until(() => connection.GetStateData(jobId)?.Name == "Succeeded");
    }

    /// <summary>
    /// Runs the maintenance job as the program does, then waits for its inspection (which the
    /// job does not wait for) until every issue of the given folders is scanned.
    /// </summary>
    private async Task Maintain(params string[] folders)
    {
        // Hangfire serializes the ComicLibrary.Maintain(null, false) call and runs it in the
        // background. The wait afterwards requires three things for each folder: the series
        // exists, its issue count equals the e-comic files on disk as filtered by
        // BaseLibrary.IsEcomic, and every issue has a scan date or a Length of 0.
        await Succeeded(app.Services.GetRequiredService<IBackgroundJobClient>().Enqueue<ComicLibrary>(o => o.Maintain(null, false)));
        await Until(() => folders.All(f => SeriesAt(f) is { } s
            && s.ContentItems.Count == Directory.GetFiles(f).Count(BaseLibrary.IsEcomic)
            && s.ContentItems.All(i => i.LastMetadataScan != null || i.Length == 0)));
    }

    /// <summary>
    /// Builds the shared series once: Saga with two .cbz files, Batman with a .cbz and a .pdf,
    /// Spawn with the solid .cb7, and six one-page black-hole files. Their names exercise the
    /// file-name parsing that the first test checks.
    /// </summary>
    private async Task SharedLibrary()
    {
        if (_shared) return;
        // The folder name "Saga (2012)" is what yields the title "Saga" and the year 2012 asserted
        // later.
        Cbz(Path.Combine(Library, "Saga (2012)", "Saga #1 (2012).cbz"), 3);
        Cbz(Path.Combine(Library, "Saga (2012)", "Saga #2 (2012).cbz"), 2);
        Cbz(Path.Combine(Library, "Batman", "Batman 001.cbz"), 2);
        Pdf(Path.Combine(Library, "Batman", "Batman 002.pdf"), 3);
        Directory.CreateDirectory(Path.Combine(Library, "Spawn"));
        // The base64 bytes are written unchanged. Maintenance is expected to replace the file with
        // Spawn 003.cbz.
        File.WriteAllBytes(Path.Combine(Library, "Spawn", "Spawn 003.cb7"), Convert.FromBase64String(SolidCb7));
        foreach (var name in new[] { "Hellboy #4 (2020)", "Cimmerian v1 002 (of 012) (2017) (Digital)", "Huck 012 (2019-03) (digital)", "Secret Empire v1 - Omega (2017) (Gold)", "Something #118 March 2017-05", "Volume v3 #118 June 2017-07" })
        {
            Cbz(Path.Combine(BlackHole, name + ".cbz"), 1);
        }
        await Maintain(SagaFolder, Path.Combine(Library, "Batman"), Path.Combine(Library, "Spawn"), BlackHole);
        // Maintain also accepts issues whose Length is 0, so this waits for at least six
        // black-hole issues to carry a scan date. The check uses >= because other tests drop more
        // files into the same black hole.
        await Until(() => SeriesAt(BlackHole).ContentItems.Count(o => o.LastMetadataScan != null) >= 6);
        // The flag is set only after every wait has passed, so a failure leaves it false and the
        // next test rebuilds the library.
        _shared = true;
    }

    [Fact]
    public async Task Maintenance_finds_series_converts_archives_caches_previews_and_places_issues()
    {
        await SharedLibrary();
        var saga = SeriesAt(SagaFolder);
        // Saga is not misplaced because its folder already matches its title and year.
        Assert.Equal(("Saga", 2012, false), (saga.Title, saga.Year, saga.PotentiallyMisplaced));
        // The marker file inside the series folder holds exactly the series id.
        Assert.Equal(saga.Id, File.ReadAllText(Path.Combine(saga.FullPath, "alessandria.id")));
        // Numbers come from "#1" and "#2" in the file names, and each Length equals the page count
        // written by Cbz (3 and 2).
        Assert.Equal([(1, 3L, false), (2, 2L, false)], saga.ContentItems.OrderBy(o => o.Number).Select(o => (o.Number.Value, o.Length, o.PotentiallyMisplaced)));

        // The PDF's JPEG pages and the solid archive's entries end up in plain .cbz files.
        var batman = SeriesAt(Path.Combine(Library, "Batman"));
        // "Batman" has no year in its folder name, so Year stays null.
        Assert.Equal((null, false), (batman.Year, batman.PotentiallyMisplaced));
        Assert.False(File.Exists(Path.Combine(Library, "Batman", "Batman 002.pdf")));
        // The converted PDF keeps one .jpg entry per page: three pages in, three entries out.
        using (var zip = ZipFile.OpenRead(Path.Combine(Library, "Batman", "Batman 002.cbz")))
            Assert.Equal(3, zip.Entries.Count(o => o.Name.EndsWith(".jpg")));
        // "Batman 001" is proposed as "Batman #1.cbz": the leading zeros are dropped, the "#" form
        // is used, and no year is added because the series has none.
        Assert.Equal("Batman #1.cbz", IssueAt(Path.Combine(Library, "Batman", "Batman 001.cbz")).ProposedFileName);
        var spawn = IssueAt(Path.Combine(Library, "Spawn", "Spawn 003.cbz"));
        // The number 3 comes from "Spawn 003", and the Length of 2 from the two JPEGs inside the
        // 7z.
        Assert.Equal((3, 2L), (spawn.Number.Value, spawn.Length));
        Assert.False(File.Exists(Path.Combine(Library, "Spawn", "Spawn 003.cb7")));

        // Previews are cached under Cache/ComicLibrary/{series id}, with one _preview.jpg for the
        // series and one in each issue's subfolder. A width of 64 shows the small source pages are
        // kept at their width.
        var cache = Path.Combine(DataPath, "Cache", "ComicLibrary", saga.Id);
        foreach (var preview in new[] { Path.Combine(cache, "_preview.jpg"), Path.Combine(cache, saga.ContentItems[0].Id, "_preview.jpg") })
        {
            using var bitmap = SKBitmap.Decode(preview);
            Assert.Equal(64, bitmap.Width);
        }

        // Black-hole issues take their series, number, volume and date from the file name.
        var found = SeriesAt(BlackHole).ContentItems.ToDictionary(o => Path.GetFileNameWithoutExtension(o.FullPath), o => (o.ProposedSeriesTitle, o.Number, o.Volume, o.Year, o.Month));
        Assert.Equal(("Hellboy", 4, 0, 2020, 0), found["Hellboy #4 (2020)"]);
        // A bare "v1" followed by a number stays in the title and the volume stays 0. The "(of
        // 012)" part does not change the number, which is 2.
        Assert.Equal(("Cimmerian v1", 2, 0, 2017, 0), found["Cimmerian v1 002 (of 012) (2017) (Digital)"]);
        // "(2019-03)" yields year 2019 and month 3.
        Assert.Equal(("Huck", 12, 0, 2019, 3), found["Huck 012 (2019-03) (digital)"]);
        // With no issue number, the number is 0. "v1" sets volume 1, and the title stops before
        // it.
        Assert.Equal(("Secret Empire", 0, 1, 2017, 0), found["Secret Empire v1 - Omega (2017) (Gold)"]);
        // The month 5 comes from "2017-05", not from the word "March".
        Assert.Equal(("Something", 118, 0, 2017, 5), found["Something #118 March 2017-05"]);
        // Here "v3" is read as volume 3, and "2017-07" gives month 7 despite the word "June".
        Assert.Equal(("Volume", 118, 3, 2017, 7), found["Volume v3 #118 June 2017-07"]);
        // No series named Hellboy exists, so placing this issue proposes a new series.
        Assert.Equal(IssueReorgModes.CreateNewSeries, SeriesAt(BlackHole).ContentItems.Single(o => o.Number == 4).ReorgMode);
    }

    [Fact]
    public async Task Statistics_recent_authors_search_base_paths_and_forced_inspection()
    {
        await SharedLibrary();
        var client = await app.SignedInClient();
        var statistics = await GetJson(client, "/api/comiclibrary/statistics");
        // The series count excludes black-hole series.
        Assert.Equal(Index.Series.Count(o => !o.BlackHole), statistics.GetProperty("containerItemsCount").GetInt32());
        Assert.Contains(statistics.GetProperty("recent").EnumerateArray(), o => o.GetProperty("title").GetString() == "Saga");
        Assert.Contains((await GetJson(client, "/api/comiclibrary/recent")).EnumerateArray(), o => o.GetProperty("title").GetString() == "Batman");
        // The generated archives hold only images, so no authors are expected.
        Assert.Equal(0, (await GetJson(client, "/api/comiclibrary/authors")).GetArrayLength());
        var search = await GetJson(client, "/api/comiclibrary/search?query=sag");
        // The partial, lower-case query "sag" matches only Saga, and each result's "value" is the
        // series id.
        Assert.Equal(SeriesAt(SagaFolder).Id, search.EnumerateArray().Single().GetProperty("value").GetString());
        // A search with no query parameter is expected to answer 500.
        Assert.Equal(HttpStatusCode.InternalServerError, await Status(client.GetAsync("/api/comiclibrary/search")));
        // Only the Comics root is listed. The base-path test adds a second root and removes it
        // again in its finally block.
        Assert.Equal([Library], (await GetJson(client, "/api/comiclibrary/basepaths")).EnumerateArray().Select(o => o.GetString()));

        var saga = SeriesAt(SagaFolder);
        var scanned = saga.LastMetadataScan;
        await Ok(client.GetAsync("/api/comiclibrary/forcemetadatainspection"));
        // The test polls the same Series instance it read before the call. The new scan date is
        // therefore expected to appear on that object.
        await Until(() => saga.LastMetadataScan > scanned);
    }

    [Fact]
    public async Task Series_list_filters_and_pages()
    {
        await SharedLibrary();
        var client = await app.SignedInClient();
        var all = await GetJson(client, "/api/comiclibrary/containeritems?pageSize=1000");
        var titles = all.GetProperty("currentPage").EnumerateArray().Select(o => o.GetProperty("title").GetString()).ToList();
        // The black-hole series sorts first. The remaining titles must already be in ordinal
        // order.
        Assert.Equal("_blackhole", titles[0]);
        Assert.Equal(titles.Skip(1).OrderBy(o => o), titles.Skip(1));
        // The initials are the distinct first characters of the non-black-hole titles, in order.
        Assert.Equal(titles.Skip(1).Select(o => o[..1]).Distinct().OrderBy(o => o), all.GetProperty("initials").EnumerateArray().Select(o => o.GetString()));

        var paged = new List<string>();
        // Page numbers start at 0. With seven titles and two per page, pages 0 to 3 are fetched
        // and joined back into the full list.
        for (var page = 0; page * 2 < titles.Count; page++)
        {
            var current = await GetJson(client, $"/api/comiclibrary/containeritems?pageSize=2&pageNumber={page}");
            // "count" is the total number of series, not the size of the page.
            Assert.Equal(titles.Count, current.GetProperty("count").GetInt32());
            paged.AddRange(current.GetProperty("currentPage").EnumerateArray().Select(o => o.GetProperty("title").GetString()));
        }
        Assert.Equal(titles, paged);

        async Task<List<string>> Titles(string query) => (await GetJson(client, "/api/comiclibrary/containeritems?" + query)).GetProperty("currentPage").EnumerateArray().Select(o => o.GetProperty("title").GetString()).ToList();
        // Filter text is a case-insensitive substring: "sp" matches "Spawn" and "atma" matches
        // "Batman".
        Assert.Equal(["Spawn"], await Titles("filterText=sp"));
        Assert.Equal(["Batman"], await Titles("filterText=atma"));
        // Views given in a comma list must all hold. Spawn is monitored, lacks issues 1 and 2, and
        // has no ComicVine data.
        Assert.Contains("Spawn", await Titles("filterView=missing-issues,monitored,not-scraped"));
        Assert.DoesNotContain("Saga", await Titles("filterView=not-monitored"));
        Assert.Contains("Batman", await Titles("filterView=not-read"));
        Assert.Contains("_blackhole", await Titles("filterView=potentially-misplaced"));
        Assert.DoesNotContain("Saga", await Titles("filterView=potentially-misplaced"));
        // The views and the text filter combine, and Saga is on no device, so nothing matches.
        Assert.Empty(await Titles("filterView=published,not-monitored&filterText=saga"));
    }

    [Fact]
    public async Task Series_details_progress_properties_comicvine_monitor_and_scraping()
    {
        var folder = Path.Combine(Library, "Empty Nest");
        Cbz(Path.Combine(folder, "Empty Nest #1.cbz"), 2);
        Cbz(Path.Combine(folder, "Empty Nest #2.cbz"), 2);
        // The third issue has no pages. It must not count toward progress or read issues.
        Cbz(Path.Combine(folder, "Empty Nest #3.cbz"), 0);
        await Maintain(folder);
        var client = await app.SignedInClient();
        var series = SeriesAt(folder);
        var url = $"/api/comiclibrary/containeritems/{series.Id}";
        var issues = series.ContentItems.OrderBy(o => o.Number).ToList();

        // Two half-read issues add up to one issue read; the page-less issue adds nothing.
        await Ok(client.PutAsync($"/api/comiclibrary/contentitems/{issues[0].Id}/readpages/1", null));
        await Ok(client.PutAsync($"/api/comiclibrary/contentitems/{issues[1].Id}/readpages/1", null));
        Assert.Equal(1, (await GetJson(client, url)).GetProperty("progress").GetInt64());
        // Marking the series completed reads every issue with pages. Progress and the read count
        // both become 2, while the empty #3 stays out.
        await Ok(client.PutAsync(url + "/completed/true", null));
        var details = await GetJson(client, url);
        Assert.Equal((2, 2), (details.GetProperty("progress").GetInt64(), details.GetProperty("readIssuesCount").GetInt32()));
        // Un-completing the series resets the read state of its issues.
        await Ok(client.PutAsync(url + "/completed/false", null));
        Assert.Equal(0, (await GetJson(client, url)).GetProperty("readIssuesCount").GetInt32());
        // An unknown series id answers 404 for this action.
        Assert.Equal(HttpStatusCode.NotFound, await Status(client.PutAsync("/api/comiclibrary/containeritems/none/completed/true", null)));

        // Property values travel as JSON bodies built with AppFactory's Json helper. Setting 1999
        // proposes "Empty Nest (1999)", so the current folder becomes potentially misplaced.
        await Ok(client.PutAsync(url + "/properties/Year", Json("1999")));
        details = await GetJson(client, url);
        Assert.Equal((1999, true, "Empty Nest (1999)"), (details.GetProperty("year").GetInt32(), details.GetProperty("potentiallyMisplaced").GetBoolean(), details.GetProperty("proposedFolderName").GetString()));
        // BlackHole cannot be set through the properties endpoint and answers 500.
        Assert.Equal(HttpStatusCode.InternalServerError, await Status(client.PutAsync(url + "/properties/BlackHole", Json("true"))));

        await Ok(client.PutAsync(url + "/monitor/false", null));
        await Ok(client.PutAsync(url + "/ignorescraping/true", null));
        details = await GetJson(client, url);
        Assert.Equal((false, true), (details.GetProperty("monitor").GetBoolean(), details.GetProperty("ignoreScraping").GetBoolean()));
        Assert.Equal(HttpStatusCode.NotFound, await Status(client.PutAsync("/api/comiclibrary/containeritems/none/monitor/true", null)));

        // ComicVine refuses: the ids are kept; the series counts as scraped only when its issues are too.
        // The call goes through the proxy of a CRLF proxy list, with the password as listed.
        var authorized = false;
        // Answers 407 with a Basic challenge until a request carries the expected
        // Proxy-Authorization header, then answers 502 so the ComicVine call fails. The |= keeps
        // authorized true once any request has carried the header.
        using var comicVine = new LocalSite(request => (authorized |= request.Split('\n').Contains("Proxy-Authorization: Basic dXNlcjpwYXNz")) ? (502, "", []) : (407, "Proxy-Authenticate: Basic\r\n", []));
        // The proxy-list URL lives in the shared configuration object, so changing it here affects
        // the running app.
        var webShare = app.Services.GetRequiredService<ConfigurationService>().Configuration.Integrations.WebShare;
        using (new LocalSite(_ => (200, "", Encoding.ASCII.GetBytes($"{comicVine.Url[7..]}:user:pass\r\n"))))
        {
            // The list URL is set only around the call and cleared afterwards, so later requests
            // in other tests use no proxy list.
            webShare.ProxyListUrl = "http://proxies.invalid/";
            // The call still succeeds even though ComicVine answered 502.
            await Ok(client.PutAsync(url + "/comicvineid/4050", null));
            webShare.ProxyListUrl = string.Empty;
        }
        Assert.True(authorized);
        // The series id is stored, but "scraped" stays false while its issues have no ComicVine
        // ids.
        Assert.False((await GetJson(client, url)).GetProperty("scraped").GetBoolean());
        foreach (var issue in issues)
        {
            // Each issue gets its own number as its ComicVine id (1, 2 and 3), which makes the
            // series count as scraped.
            await Ok(client.PutAsync($"/api/comiclibrary/contentitems/{issue.Id}/comicvineid/{issue.Number}", null));
        }
        details = await GetJson(client, url);
        Assert.Equal((4050, true), (details.GetProperty("comicVineId").GetInt32(), details.GetProperty("scraped").GetBoolean()));
        await Ok(client.GetAsync(url + "/forcemetadatainspection"));
        Assert.Equal(HttpStatusCode.NotFound, await Status(client.PutAsync("/api/comiclibrary/containeritems/none/comicvineid/1", null)));
    }

    [Fact]
    public async Task Series_whose_first_file_has_no_pages_is_still_inspected()
    {
        var folder = Path.Combine(Library, "Blank Start");
        Cbz(Path.Combine(folder, "Blank Start #0.cbz"), 0);
        Cbz(Path.Combine(folder, "Blank Start #1.cbz"), 2);
        await Maintain(folder);
        // Maintain accepts zero-length issues, so this waits explicitly until the second file is
        // measured and the series itself is scanned.
        await Until(() => IssueAt(Path.Combine(folder, "Blank Start #1.cbz")).Length == 2 && SeriesAt(folder).LastMetadataScan != null);
    }

    [Fact]
    public async Task Renamed_series_keeps_its_id_and_issues_through_maintenance()
    {
        var folder = Path.Combine(Library, "Invincible");
        Cbz(Path.Combine(folder, "Invincible #1 (2003).cbz"), 1);
        await Maintain(folder);
        var client = await app.SignedInClient();
        var series = SeriesAt(folder);
        var issueId = series.ContentItems.Single().Id;
        // With the year set to 2003, the proposed folder becomes "Invincible (2003)", which the
        // rename below moves to.
        await Ok(client.PutAsync($"/api/comiclibrary/containeritems/{series.Id}/properties/Year", Json("2003")));

        await Ok(client.GetAsync($"/api/comiclibrary/containeritems/{series.Id}/rename"));
        var renamed = Path.Combine(Library, "Invincible (2003)");
        Assert.True(File.Exists(Path.Combine(renamed, "Invincible #1 (2003).cbz")));
        // Renaming again, once the folder already has its proposed name, answers 409.
        Assert.Equal(HttpStatusCode.Conflict, await Status(client.GetAsync($"/api/comiclibrary/containeritems/{series.Id}/rename")));

        await Maintain(renamed);
        // After maintenance on the new folder, the series and its issue keep the ids they had
        // before the rename.
        Assert.Equal((series.Id, issueId), (SeriesAt(renamed).Id, IssueAt(Path.Combine(renamed, "Invincible #1 (2003).cbz"))?.Id));
    }

    [Fact]
    public async Task Series_and_issues_move_to_another_base_path_and_are_removed()
    {
        var library = app.Services.GetRequiredService<ComicLibrary>();
        // Reads the non-public LibraryFolderPaths instance property through reflection, so a
        // second library root can be added at runtime.
        var libraryFolders = (List<string>)typeof(BaseLibrary).GetProperty("LibraryFolderPaths", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(library)!;
        var configured = app.Services.GetRequiredService<ConfigurationService>().Configuration.Paths.ComicLibraryFolderPaths;
        var other = LibraryPath("MoreComics");
        Directory.CreateDirectory(other);
        libraryFolders.Add(other);
        // The lists are compared by reference. If both names point to the same list, one Add
        // already covers it.
        if (configured != libraryFolders) configured.Add(other);
        // The finally block removes the extra root from both lists even when an assertion fails. A
        // second Remove on the same list simply returns false.
        try
        {
            var folder = Path.Combine(Library, "Fables");
            Cbz(Path.Combine(folder, "Fables #1.cbz"), 1);
            Cbz(Path.Combine(folder, "Fables #2.cbz"), 1);
            await Maintain(folder);
            var client = await app.SignedInClient();
            var series = SeriesAt(folder);
            var first = IssueAt(Path.Combine(folder, "Fables #1.cbz"));

            // The "x" path segment is fixed. The target root is sent as a JSON string, and the
            // issue moves into a folder named after its series under that root.
            await Ok(client.PutAsync($"/api/comiclibrary/contentitems/{first.Id}/basepath/x", Json($"\"{other}\"")));
            Assert.True(File.Exists(Path.Combine(other, "Fables", "Fables #1.cbz")));
            // A root that is not configured answers 500.
            Assert.Equal(HttpStatusCode.InternalServerError, await Status(client.PutAsync($"/api/comiclibrary/contentitems/{first.Id}/basepath/x", Json("\"/elsewhere\""))));
            // Deleting an issue removes its file from disk.
            await Ok(client.DeleteAsync($"/api/comiclibrary/contentitems/{first.Id}"));
            Assert.False(File.Exists(Path.Combine(other, "Fables", "Fables #1.cbz")));
            // Clears the folder left behind by the moved issue before the whole series moves to
            // the same root.
            Directory.Delete(Path.Combine(other, "Fables"), true);

            await Ok(client.PutAsync($"/api/comiclibrary/containeritems/{series.Id}/basepath/x", Json($"\"{other}\"")));
            Assert.False(Directory.Exists(folder));
            // A black-hole series cannot change its base path and answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, await Status(client.PutAsync($"/api/comiclibrary/containeritems/{SeriesAt(BlackHole)?.Id}/basepath/x", Json($"\"{other}\""))));
            var moved = Path.Combine(other, "Fables");
            await Maintain(moved);
            Assert.Equal(series.Id, SeriesAt(moved).Id);
            // Only #2 remains, because #1 was moved away and deleted earlier.
            Assert.Equal("Fables #2.cbz", SeriesAt(moved).ContentItems.Single().FileName);

            // A series whose cache folder is already gone is removed all the same.
            Directory.Delete(Path.Combine(DataPath, "Cache", "ComicLibrary", series.Id), true);
            await Ok(client.DeleteAsync($"/api/comiclibrary/containeritems/{series.Id}"));
            Assert.False(Directory.Exists(moved));
            Assert.False(Directory.Exists(Path.Combine(DataPath, "Cache", "ComicLibrary", series.Id)));
            // The series is gone from the index as well as from disk and the cache.
            Assert.Null(Index.Series.FindById(series.Id));
            // A second delete of the same id answers 404.
            Assert.Equal(HttpStatusCode.NotFound, await Status(client.DeleteAsync($"/api/comiclibrary/containeritems/{series.Id}")));
        }
        finally
        {
            libraryFolders.Remove(other);
            configured.Remove(other);
        }
    }

    [Fact]
    public async Task Issues_list_details_reading_properties_inspection_cache_download_and_share_link()
    {
        await SharedLibrary();
        var client = await app.SignedInClient();
        var saga = SeriesAt(SagaFolder);
        // Page numbers start at 0, so page 1 with a page size of 1 returns the second issue, while
        // "count" is still 2.
        var list = await GetJson(client, $"/api/comiclibrary/contentitems?containerItemId={saga.Id}&pageSize=1&pageNumber=1");
        Assert.Equal((2, "Saga #2 (2012).cbz"), (list.GetProperty("count").GetInt32(), list.GetProperty("currentPage")[0].GetProperty("fileName").GetString()));
        var id = IssueAt(Path.Combine(saga.FullPath, "Saga #1 (2012).cbz")).Id;
        var url = $"/api/comiclibrary/contentitems/{id}";
        var details = await GetJson(client, url);
        // Details list one page URL per page of the archive.
        Assert.Equal(3, details.GetProperty("pagesUrls").GetArrayLength());
        // An unknown issue id answers 204 here rather than 404.
        Assert.Equal(HttpStatusCode.NoContent, await Status(client.GetAsync("/api/comiclibrary/contentitems/none")));

        await Ok(client.PutAsync(url + "/readpages/2", null));
        // Setting page 1 after page 2 does not lower the progress, which stays 2.
        await Ok(client.PutAsync(url + "/readpages/1", null));
        Assert.Equal(2, (await GetJson(client, url)).GetProperty("progress").GetInt64());
        await Ok(client.PutAsync(url + "/completed/true", null));
        // Completing the issue puts progressPercent at 1.0, a fraction rather than a percentage.
        Assert.Equal(1.0, (await GetJson(client, url)).GetProperty("progressPercent").GetDouble());
        await Ok(client.PutAsync(url + "/completed/false", null));
        Assert.Equal(0, (await GetJson(client, url)).GetProperty("progress").GetInt64());

        // A second placement pass still names the issue after its series.
        await Ok(client.PutAsync(url + "/properties/Title", Json("\"Chapter One\"")));
        details = await GetJson(client, url);
        // The title changes, but the proposed file name is still built from the series name,
        // number and year.
        Assert.Equal(("Chapter One", "Saga #1 (2012).cbz", false), (details.GetProperty("title").GetString(), details.GetProperty("proposedFileName").GetString(), details.GetProperty("potentiallyMisplaced").GetBoolean()));
        // Length cannot be set through the properties endpoint and answers 500.
        Assert.Equal(HttpStatusCode.InternalServerError, await Status(client.PutAsync(url + "/properties/Length", Json("1"))));

        await Ok(client.GetAsync(url + "/forcemetadatainspection"));
        // An unknown issue id answers 500 for a forced inspection.
        Assert.Equal(HttpStatusCode.InternalServerError, await Status(client.GetAsync("/api/comiclibrary/contentitems/none/forcemetadatainspection")));

        // The download is the .cbz itself, with its three page entries.
        var download = await client.GetAsync(url + "/download");
        using (var zip = new ZipArchive(await download.Content.ReadAsStreamAsync()))
            Assert.Equal(3, zip.Entries.Count);

        // The share link opens page 1 without a session, and only for that issue.
        var link = await client.GetStringAsync(url + "/sharelink");
        // CreateClient gives a client without the session header, so only the share link can grant
        // access.
        var anonymous = app.CreateClient();
        using (var page = SKBitmap.Decode(await anonymous.GetByteArrayAsync(link)))
            Assert.Equal(96, page.Height);

        // Served pages are cached per issue under Cache/Volatile/ServeIssuePageImage. The test
        // waits for six files before deleting the cache.
        var cache = Path.Combine(DataPath, "Cache", "Volatile", "ServeIssuePageImage", id);
        await Until(() => Directory.GetFiles(cache).Length == 6);
        await Ok(client.DeleteAsync(url + "/cache"));
        Assert.False(Directory.Exists(cache));
    }

    [Fact]
    public async Task Pages_and_thumbnails_stream_from_the_issue_cache()
    {
        await SharedLibrary();
        var client = await app.SignedInClient();
        // The session key is taken from the signed-in client's default header, because stream URLs
        // carry it in the path.
        var key = client.DefaultRequestHeaders.GetValues("x-alessandria-sessionkey").Single();
        var id = IssueAt(Path.Combine(Library, "Batman", "Batman 002.cbz")).Id;
        // Page 3 of the converted PDF comes back at the original 64x96 size.
        using (var page = SKBitmap.Decode(await client.GetByteArrayAsync($"/api/streams/{key}/Issue/{id}/Page?pageNumber=3")))
            Assert.Equal((64, 96), (page.Width, page.Height));
        using (var thumbnail = SKBitmap.Decode(await client.GetByteArrayAsync($"/api/streams/{key}/Issue/{id}/PageThumbnail?pageNumber=1")))
            Assert.Equal(64, thumbnail.Width);
        // A page number beyond the three pages answers 404, as does an unknown issue.
        Assert.Equal(HttpStatusCode.NotFound, await Status(client.GetAsync($"/api/streams/{key}/Issue/{id}/Page?pageNumber=9")));
        Assert.Equal(HttpStatusCode.NotFound, await Status(client.GetAsync($"/api/streams/{key}/Issue/none/Page?pageNumber=1")));
        // A wrong session key answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(client.GetAsync($"/api/streams/wrong/Issue/{id}/Page?pageNumber=1")));
    }

    [Fact]
    public async Task Reorg_creates_a_series_moves_to_an_existing_one_and_renames()
    {
        Cbz(Path.Combine(BlackHole, "Lucifer #1 (2020).cbz"), 1);
        Cbz(Path.Combine(BlackHole, "Lucifer #2 (2020).cbz"), 1);
        var folder = Path.Combine(Library, "Daredevil");
        Cbz(Path.Combine(folder, "Daredevil 001.cbz"), 1);
        await Maintain(BlackHole, folder);
        var client = await app.SignedInClient();
        var first = IssueAt(Path.Combine(BlackHole, "Lucifer #1 (2020).cbz"));
        var second = IssueAt(Path.Combine(BlackHole, "Lucifer #2 (2020).cbz"));
        // No Lucifer series exists yet, so placement proposes creating one.
        Assert.Equal(IssueReorgModes.CreateNewSeries, second.ReorgMode);

        // Reorganizing the first issue creates Library/Lucifer and moves the file there.
        await Ok(client.PostAsync($"/api/comiclibrary/contentitems/{first.Id}/reorg", null));
        var lucifer = SeriesAt(Path.Combine(Library, "Lucifer"));
        Assert.Equal("Lucifer #1 (2020).cbz", lucifer.ContentItems.Single().FileName);
        // The second issue's stored proposal still says to create the series, and acting on it now
        // answers 500.
        Assert.Equal(HttpStatusCode.InternalServerError, await Status(client.PostAsync($"/api/comiclibrary/contentitems/{second.Id}/reorg", null)));

        // Placement runs again on a property update, and now finds the new series.
        await Ok(client.PutAsync($"/api/comiclibrary/contentitems/{second.Id}/properties/Month", Json("5")));
        // The update re-runs placement, which now points at the new Lucifer series.
        Assert.Equal((IssueReorgModes.MoveToExistingSeries, lucifer.Id), (second.ReorgMode, second.ProposedSeriesId));
        await Ok(client.PostAsync($"/api/comiclibrary/contentitems/{second.Id}/reorg", null));
        // The moved file's name adds the month after the year without padding: "(2020-5)".
        Assert.True(File.Exists(Path.Combine(Library, "Lucifer", "Lucifer #2 (2020-5).cbz")));
        Assert.Equal(2, lucifer.ContentItems.Count);

        var daredevil = IssueAt(Path.Combine(folder, "Daredevil 001.cbz"));
        // An issue already in the right folder but with a non-canonical name only needs a rename.
        Assert.Equal(IssueReorgModes.Rename, daredevil.ReorgMode);
        await Ok(client.PostAsync($"/api/comiclibrary/contentitems/{daredevil.Id}/reorg", null));
        Assert.Equal((Path.Combine(folder, "Daredevil #1.cbz"), false), (daredevil.FullPath, daredevil.PotentiallyMisplaced));
        // Once nothing is left to change, another reorganize answers 500.
        Assert.Equal(HttpStatusCode.InternalServerError, await Status(client.PostAsync($"/api/comiclibrary/contentitems/{daredevil.Id}/reorg", null)));
    }

    [Fact]
    public async Task Series_are_added_to_and_removed_from_a_device()
    {
        await SharedLibrary();
        var client = await app.SignedInClient();
        // The device is created on the current profile with the FILECOPY push method. The last
        // device in the profile is taken as the new one.
        await Ok(client.PostAsync("/api/profiles/current/devices", Json("""{"name":"Comic reader","pushMethod":"FILECOPY"}""")));
        var device = (await GetJson(client, "/api/profiles/current")).GetProperty("devices").EnumerateArray().Last().GetProperty("id").GetString();
        var series = SeriesAt(Path.Combine(Library, "Spawn")).Id;
        await Ok(client.PostAsync($"/api/comiclibrary/{series}/toDevice/{device}", null));
        Assert.Equal(device, (await GetJson(client, $"/api/comiclibrary/containeritems/{series}")).GetProperty("toDevices")[0].GetString());
        // A series assigned to a device shows up under the "published" view.
        Assert.Contains((await GetJson(client, "/api/comiclibrary/containeritems?filterView=published")).GetProperty("currentPage").EnumerateArray(), o => o.GetProperty("id").GetString() == series);
        // An unknown device id answers 500.
        Assert.Equal(HttpStatusCode.InternalServerError, await Status(client.PostAsync($"/api/comiclibrary/{series}/toDevice/none", null)));
        await Ok(client.DeleteAsync($"/api/comiclibrary/{series}/toDevice/{device}"));
        Assert.Equal(0, (await GetJson(client, $"/api/comiclibrary/containeritems/{series}")).GetProperty("toDevices").GetArrayLength());
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 answering each request (its line, then its headers after "\n"). While it lives it is the default
    /// proxy, so it stands for the comics site and refuses the HTTPS hosts (ComicVine, mirrors).
    /// </summary>
    private sealed class LocalSite : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port. The port is read back from LocalEndpoint only after
        /// Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// The earlier default proxy is captured at construction so Dispose can restore it. Nested
        /// sites therefore unwind in reverse order.
        /// </summary>
        private readonly IWebProxy _previous = HttpClient.DefaultProxy;

        public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

        public LocalSite(Func<string, (int Status, string Headers, byte[] Body)> answer)
        {
            _listener.Start();
            // bypassOnLocal is true, so requests to local addresses skip this proxy.
            HttpClient.DefaultProxy = new WebProxy(Url, true);
            // The accept loop ends when Stop makes AcceptTcpClientAsync throw.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                    // Each connection is served on its own task, so a slow request does not block
                    // accepting the next.
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            var stream = client.GetStream();
                            var reader = new StreamReader(stream, Encoding.ASCII);
                            var request = await reader.ReadLineAsync() ?? string.Empty;
                            // Reads header lines until the first empty line, joining them to the
                            // request line with "\n". Any request body is left unread.
                            for (string line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync()); request += "\n" + line) { }
                            var (status, headers, body) = answer(request);
                            // Each entry in the headers argument must end with CRLF. The extra
                            // CRLF after it closes the header block, and "Connection: close" tells
                            // the client not to reuse the socket.
                            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Answer\r\nContent-Length: {body.Length}\r\nConnection: close\r\n{headers}\r\n"));
                            await stream.WriteAsync(body);
                        }
                    });
                }
            });
        }

        public void Dispose()
        {
            HttpClient.DefaultProxy = _previous;
            _listener.Stop();
        }
    }

    /// <summary>
    /// Post builds a one-post JSON text of the kind the monitor reads. The $$$ raw string makes
    /// triple braces interpolate, while single braces stay literal JSON.
    /// </summary>
    private static string Post(int id, string title) => $$$"""
        {"id":{{{id}}},"date":"2024-05-0{{{id}}}T10:00:00","slug":"post-{{{id}}}","type":"post","link":"http://getcomics.org/post-{{{id}}}/","title":{"rendered":"{{{title}}}"},
         "excerpt":{"rendered":"<p>Rorschach &amp; co.<\/p>\n"},"author":1,"featured_media":{{{id}}},
         "_embedded":{"wp:featuredmedia":[{"id":{{{id}}},"media_type":"image","mime_type":"image/jpeg","source_url":"https://images.invalid/{{{id}}}.jpg"}]}}
        """;

    [Fact]
    public async Task Monitor_proposes_posts_of_monitored_series_and_fetches_direct_downloads()
    {
        var folder = Path.Combine(Library, "Watchmen");
        Cbz(Path.Combine(folder, "Watchmen #1 (1986).cbz"), 1);
        await Maintain(folder);
        var client = await app.SignedInClient();
        var series = SeriesAt(folder);

        var archive = Path.Combine(DataPath, "download.cbz");
        Cbz(archive, 1);
        // The order of the arms matters: CONNECT requests are refused first, and the page=2 check
        // must come before the general posts case.
        using var site = new LocalSite(request => request switch
        {
            _ when request.StartsWith("CONNECT") => (502, "", []),
            // The last page carries no Link header; one post has no featured media.
            _ when request.Contains("/wp-json/wp/v2/posts") && request.Contains("page=2") => (200, "", Encoding.UTF8.GetBytes($"[{Post(3, "Watchmen #3 (1986)")}]")),
            _ when request.Contains("/wp-json/wp/v2/posts") => (200, "Link: <http://getcomics.org/wp-json/wp/v2/posts?page=2>; rel=\"next\"\r\n",
                Encoding.UTF8.GetBytes($"[{Post(1, "Watchmen #1 (1986)")},{Post(2, "Watchmen Vol. 2 #4 (2024)").Replace("wp:featuredmedia", "wp:term")}]")),
            // Buttons with an empty href and with a host that cannot be reached are skipped.
            _ when request.Contains("/post-") => (200, "", Encoding.UTF8.GetBytes("""<div class="aio-button-center"><a href="http://mirror.invalid/2.cbz">Other</a><a href="">None</a><a href="https://mirror.invalid/3.cbz">Down</a></div>""")),
            _ when request.Contains("/files/") => (200, "", File.ReadAllBytes(archive)),
            _ => (404, "", []),
        });
        try
        {
            await Ok(client.PutAsync($"/api/comiclibrary/containeritems/{series.Id}/comicvineid/1", null));
            // The %20 and %23 are part of the file path. EscapeDataString then escapes the whole
            // URL again so it fits in the query string.
            var downloadUrl = Uri.EscapeDataString($"{site.Url}/files/Watchmen%20%235%20(1986).cbz");
            await Ok(client.PostAsync($"/api/comiclibrary/directdownloads?downloadUrl={downloadUrl}&imageUrl=https%3A%2F%2Fimages.invalid%2F5.jpg&title=Watchmen%205", null));
            // TriggerJob returns the id of the run it enqueues, and the test waits for that run to
            // succeed.
            await Succeeded(RecurringJob.TriggerJob("MonitorAll"));

            // Posts of both index pages are proposed, but not the issue the series already has.
            Assert.True(File.Exists(Path.Combine(BlackHole, "Watchmen #5 (1986).cbz")));
            var proposals = (await GetJson(client, "/api/proposeddownloads?pageSize=100")).GetProperty("currentPage").EnumerateArray().ToDictionary(o => o.GetProperty("title").GetString());
            // Posts from both index pages are kept, including the one whose embedded media was
            // renamed away. "Watchmen #1 (1986)" is left out because the series already has that
            // issue.
            Assert.Equal(["Watchmen #3 (1986)", "Watchmen 5", "Watchmen Vol. 2 #4 (2024)"], proposals.Keys.Order(StringComparer.Ordinal));
            Assert.True(proposals["Watchmen 5"].GetProperty("directDownloadDownloaded").GetBoolean());
            Assert.Equal(("<p>Rorschach & co.</p>\n", series.Id), (proposals["Watchmen #3 (1986)"].GetProperty("abstract").GetString(), proposals["Watchmen #3 (1986)"].GetProperty("libraryId").GetString()));
            // The image link comes from the embedded featured media's source_url.
            Assert.Equal("https://images.invalid/3.jpg", Index.ProposedDownloads.Single(o => o.ProviderId == "3").ImageLink);
        }
        finally
        {
            // Proposals are cleared even when an assertion fails, so other tests do not see them.
            Index.ProposedDownloads.Clear();
        }
    }
}
