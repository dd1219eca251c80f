/*
 * Integration tests for the book library's HTTP API, run against the shared application host from
 * AppFactory. Each test builds EPUB files in memory, writes them into the library or black hole
 * folder, and runs maintenance as a Hangfire job, waiting until the job's state reads Succeeded.
 * It then loads the resulting Book entities from the Context by title and calls endpoints with a
 * signed-in client. Many assertions read properties of those same Book objects after an HTTP call,
 * so they depend on the server's changes showing up on them. Each test uses its own titles and
 * author names, and lists are filtered by author, so books left over from other tests stay out of
 * the checks.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Alessandria.Helpers.EpubSharp;
using Alessandria.Models.Context;
using Alessandria.Models.Context.Books;
using Alessandria.Services.Libraries;
using Alessandria.Services.MetadataProviders;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using static Alessandria.Tests.AppFactory;

namespace Alessandria.Tests;

/// <summary>
/// Joins the xUnit collection named app, so these tests run one at a time with the other members of
/// that collection and get the AppFactory through the primary constructor.
/// </summary>
[Collection("app")]
public class BooksTests(AppFactory app)
{
    /// <summary>
    /// Files written here are imported as ordinary library books, and the renamed paths asserted
    /// below stay under this folder.
    /// </summary>
    private static readonly string Library = LibraryPath("Books");
    /// <summary>
    /// Books found here come out with InBlackhole set and keep their files in this folder after
    /// renaming.
    /// </summary>
    private static readonly string BlackHole = BlackHolePath("Books");
    private const string Api = "/api/booklibrary";
    /// <summary>
    /// Base64 bytes written unchanged as the cover image entry of every generated EPUB.
    /// </summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

    /// <summary>
    /// Resolved on each access instead of stored in a field; tests read it after maintenance to
    /// find the imported books.
    /// </summary>
    private Context Context => app.Services.GetRequiredService<Context>();

    /// <summary>
    /// An EPUB 2 (OPF 2, NCX, meta cover) or EPUB 3 (OPF 3, nav also in the spine, cover-image)
    /// with one contents entry per body.
    /// </summary>
    private static byte[] Epub(bool epub3, string metadata, params string[] bodies)
    {
        // The stream is read only after the archive's using block ends, because ZipArchive writes
        // its central directory on dispose; ToArray still works after the archive closes the
        // MemoryStream.
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            void Add(string name, string text)
            {
                // The mimetype entry is stored without compression and added first, as the EPUB
                // container layout expects; every other entry uses optimal compression.
                using var writer = new StreamWriter(zip.CreateEntry(name, name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open());
                writer.Write(text);
            }
            Add("mimetype", "application/epub+zip");
            // Points the reader at OEBPS/content.opf, which is why every other path in the package
            // is under OEBPS and relative to it.
            Add("META-INF/container.xml", """<?xml version="1.0"?><container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container"><rootfiles><rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/></rootfiles></container>""");
            using (var image = zip.CreateEntry("OEBPS/img/cover.png").Open()) image.Write(Convert.FromBase64String(Png));
            // Manifest ids and hrefs follow the body index; with two bodies this gives c0 →
            // text/c0.xhtml and c1 → text/c1.xhtml, matched by the itemrefs on the next line.
            var items = string.Concat(bodies.Select((_, i) => $"""<item id="c{i}" href="text/c{i}.xhtml" media-type="application/xhtml+xml"/>"""));
            var spine = string.Concat(bodies.Select((_, i) => $"""<itemref idref="c{i}"/>"""));
            for (var i = 0; i < bodies.Length; i++)
            {
                // Each body gets its own XHTML document whose title is just its index, so the
                // number of bodies sets the expected book Length.
                Add($"OEBPS/text/c{i}.xhtml", $"""<html xmlns="http://www.w3.org/1999/xhtml"><head><title>{i}</title></head><body>{bodies[i]}</body></html>""");
            }
            // One table of contents entry per body, labelled C0, C1 and so on: list items with
            // links for an EPUB 3 nav document, navPoints for an EPUB 2 NCX.
            var entries = bodies.Select((_, i) => epub3 ? $"""<li><a href="text/c{i}.xhtml">C{i}</a></li>""" : $"""<navPoint id="n{i}"><navLabel><text>C{i}</text></navLabel><content src="text/c{i}.xhtml"/></navPoint>""");
            if (epub3)
            {
                Add("OEBPS/nav.xhtml", $"""<html xmlns="http://www.w3.org/1999/xhtml" xmlns:epub="http://www.idpf.org/2007/ops"><body><nav epub:type="toc"><ol>{string.Concat(entries)}</ol></nav></body></html>""");
                items += """<item id="nav" href="nav.xhtml" media-type="application/xhtml+xml" properties="nav"/><item id="cover" href="img/cover.png" media-type="image/png" properties="cover-image"/>""";
                // The nav document goes first in the spine, so EPUB 3 books have one spine item
                // more than they have bodies; the first test checks that it is not counted as a
                // page.
                spine = """<itemref idref="nav"/>""" + spine;
                // EPUB 3 metadata needs a dcterms:modified entry, so one is appended to whatever
                // metadata the caller passed.
                metadata += """<meta property="dcterms:modified">2020-01-01T00:00:00Z</meta>""";
            }
            else
            {
                Add("OEBPS/toc.ncx", $"""<ncx xmlns="http://www.daisy.org/z3986/2005/ncx/" version="2005-1"><navMap>{string.Concat(entries)}</navMap></ncx>""");
                items += """<item id="ncx" href="toc.ncx" media-type="application/x-dtbncx+xml"/><item id="cover-image" href="img/cover.png" media-type="image/png"/>""";
                // EPUB 2 marks the cover with a meta that names the manifest id cover-image; EPUB
                // 3 uses the cover-image property on the item instead.
                metadata += """<meta name="cover" content="cover-image"/>""";
            }
            // The caller's metadata is pasted in raw, so callers must escape XML themselves, as
            // the first test does with &amp;. A fresh Guid gives each generated book its own
            // unique identifier; only EPUB 2 gets the spine toc attribute pointing at the NCX
            // item.
            Add("OEBPS/content.opf", $"""<?xml version="1.0"?><package xmlns="http://www.idpf.org/2007/opf" version="{(epub3 ? "3.0" : "2.0")}" unique-identifier="uid"><metadata xmlns:dc="http://purl.org/dc/elements/1.1/" xmlns:opf="http://www.idpf.org/2007/opf"><dc:identifier id="uid">urn:uuid:{Guid.NewGuid()}</dc:identifier><dc:language>en</dc:language>{metadata}</metadata><manifest>{items}</manifest><spine{(epub3 ? "" : " toc=\"ncx\"")}>{spine}</spine></package>""");
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Builds plain title, creator and date elements; the year becomes dc:date, and the values are
    /// not XML-escaped.
    /// </summary>
    private static string Meta(string title, string author, int year) => $"<dc:title>{title}</dc:title><dc:creator>{author}</dc:creator><dc:date>{year}</dc:date>";

    private static void Write(string folder, string fileName, byte[] epub)
    {
        // Creates missing folders first, so nested author folders such as Library/Austen can be
        // targets; an existing file of the same name is overwritten.
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, fileName), epub);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls at most 200 times with 100 ms pauses, about twenty seconds, then checks once more
        // so that a timeout fails the test instead of letting it go on.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>
    /// Runs the book library's maintenance as a Hangfire job and returns the books with these titles.
    /// </summary>
    private async Task<Book[]> Maintain(params string[] titles)
    {
        // Enqueues BookLibrary.Maintain with the arguments null and false through the real job
        // client and blocks until the job succeeds.
        await Run(app.Services.GetRequiredService<IBackgroundJobClient>().Enqueue<BookLibrary>(o => o.Maintain(null, false)));
        // Single throws if a title matches no book or more than one, so titles must be unique
        // across all tests sharing the database.
        return titles.Select(t => Context.Books.Single(o => o.Title == t)).ToArray();
    }

    private async Task Run(string jobId)
    {
        // GetStateData can return null before the job has any state, hence the null-conditional; a
        // failed job never reaches Succeeded, so Until fails after its timeout.
        using var connection = app.Services.GetRequiredService<JobStorage>().GetConnection();
        await Until(() => connection.GetStateData(jobId)?.Name == "Succeeded");
    }

    private static async Task<JsonElement> GetJson(HttpClient client, string url)
    {
        // Asserts a 200 status before parsing, so an error page fails here rather than as a JSON
        // parse error.
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Reads the title of each item in the currentPage array of a paged list response.
    /// </summary>
    private static string[] Titles(JsonElement page) => page.GetProperty("currentPage").EnumerateArray().Select(o => o.GetProperty("title").GetString()).ToArray();

    [Fact]
    public async Task Maintenance_imports_inspects_renames_and_drops_missing_books()
    {
        Write(Path.Combine(Library, "Austen"), "p.epub", Epub(false, """<dc:title>Pride &amp; Prejudice</dc:title><dc:creator opf:role="aut">Jane Austen</dc:creator><dc:date opf:event="publication">1813-01-28</dc:date><dc:identifier opf:scheme="ISBN">9780141439518</dc:identifier>""", "<p>1</p>", "<p>2</p>", "<p>3</p>"));
        Write(Library, "j.epub", Epub(true, """<dc:title>Journey</dc:title><dc:creator>Jules Verne</dc:creator><dc:date>1864</dc:date><meta name="calibre:series" content="Voyages"/><meta name="calibre:series_index" content="2.5"/>""", "<p>1</p>", "<p>2</p>"));
        Write(BlackHole, "d.epub", Epub(true, Meta("Dropped", "Anon", 1999), "<p>1</p>"));
        // The switch with a var pattern unpacks the returned array into a tuple in one expression.
        var (pride, journey, dropped) = await Maintain("Pride & Prejudice", "Journey", "Dropped") switch { var b => (b[0], b[1], b[2]) };

        // Length 3 matches the three bodies; the year comes from the full publication date and the
        // ISBN from the identifier carrying the ISBN scheme.
        Assert.Equal(("Jane Austen", 1813, "9780141439518", 3L), (pride.PrimaryAuthorName, pride.Year, pride.ISBN, pride.Length));
        // The nav document is an HTML file of the book but not a page.
        Assert.Equal(("Jules Verne", "Voyages", 2.5m, 2L), (journey.PrimaryAuthorName, journey.SeriesName, journey.SeriesOrder, journey.Length));
        // Renaming keeps the author subfolder and builds "Author - Title (Year, ISBN).epub"; the
        // ampersand stays literally in the file name.
        Assert.Equal(Path.Combine(Library, "Austen", "Jane Austen - Pride & Prejudice (1813, 9780141439518).epub"), pride.FullPath);
        // With series data the name becomes "Author - Series[Order] - Title (Year).epub", with the
        // decimal order kept as 2.5.
        Assert.Equal(Path.Combine(Library, "Jules Verne - Voyages[2.5] - Journey (1864).epub"), journey.FullPath);
        // A black hole book is renamed by the same pattern but stays in the black hole folder.
        Assert.Equal(Path.Combine(BlackHole, "Anon - Dropped (1999).epub"), dropped.FullPath);
        Assert.True(dropped.InBlackhole && File.Exists(dropped.FullPath));

        // Reads the renamed file back to check that the series name, order and year written as
        // meta entries survive into the parsed metadata.
        var metadata = EpubReader.Read(journey.FullPath).Format.Opf.Metadata;
        Assert.Equal(("Journey", "Jules Verne", "Voyages", 2.5m, 1864), (metadata.Title, metadata.FirstAuthor, metadata.SeriesName, metadata.SeriesOrder, metadata.Year));

        var client = await app.SignedInClient();
        // Starts empty so it is assigned before the loop; after the loop it holds the last book's
        // cover URL, which the not-found check below reuses.
        var coverUrl = "";
        foreach (var book in new[] { pride, journey })
        {
            coverUrl = (await GetJson(client, $"{Api}/contentitems/{book.Id}")).GetProperty("previewImageUrl").GetString();
            // The cover endpoint answers with image/jpeg even though the EPUB's cover entry is
            // declared image/png.
            Assert.Equal("image/jpeg", (await client.GetAsync(coverUrl)).Content.Headers.ContentType!.MediaType);
        }
        // Swapping the book id inside a valid cover URL for an unknown one gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(coverUrl.Replace(journey.Id, "unknown"))).StatusCode);

        // Deleting the file on disk is enough: the next maintenance drops the entity and its cache
        // folder under DataPath/Cache/BookLibrary/{id}.
        File.Delete(pride.FullPath);
        await Maintain();
        Assert.DoesNotContain(Context.Books, o => o.Id == pride.Id);
        Assert.False(Directory.Exists(Path.Combine(DataPath, "Cache", "BookLibrary", pride.Id)));
    }

    [Fact]
    public async Task Statistics_recent_authors_series_basepaths_and_search()
    {
        Write(Library, "s1.epub", Epub(true, Meta("Stats One", "Sid Stats", 2001) + """<meta name="calibre:series" content="Statseries"/>""", "<p>1</p>"));
        Write(BlackHole, "s2.epub", Epub(true, Meta("Stats Hole", "Hole Stats", 2002), "<p>1</p>"));
        var (one, _) = await Maintain("Stats One", "Stats Hole") switch { var b => (b[0], b[1]) };
        var client = await app.SignedInClient();

        var statistics = await GetJson(client, $"{Api}/statistics");
        // Compared with every book in the Context, since books from other tests share the
        // database.
        Assert.Equal(Context.Books.Count, statistics.GetProperty("contentItemsCount").GetInt32());
        (await client.PutAsync($"{Api}/contentitems/{one.Id}/completed/true", null)).EnsureSuccessStatusCode();
        // Marking one book completed lowers the remaining count by exactly one.
        Assert.Equal(statistics.GetProperty("remainingContentItemsCount").GetInt32() - 1, (await GetJson(client, $"{Api}/statistics")).GetProperty("remainingContentItemsCount").GetInt32());
        // The recent list leaves out the completed book and any book in the black hole.
        Assert.DoesNotContain((await GetJson(client, $"{Api}/recent")).EnumerateArray(), o => o.GetProperty("id").GetString() == one.Id || o.GetProperty("inBlackhole").GetBoolean());

        Assert.Contains("Sid Stats", (await GetJson(client, $"{Api}/authors")).EnumerateArray().Select(o => o.GetString()));
        var series = (await GetJson(client, $"{Api}/series")).EnumerateArray().Select(o => o.GetString()).ToList();
        Assert.Contains("Statseries", series);
        // The base paths list is exactly the library root; the black hole folder is not included.
        Assert.Equal([Library], (await GetJson(client, $"{Api}/basepaths")).EnumerateArray().Select(o => o.GetString()));

        // Search results carry a value field: the author name for an author hit and the book id
        // for a book hit.
        var found = (await GetJson(client, $"{Api}/search?query=stats")).EnumerateArray().Select(o => o.GetProperty("value").GetString()).ToList();
        // The author hit comes before the book hit, and the black hole book whose title and author
        // also contain "stats" is not returned.
        Assert.Equal(["Sid Stats", one.Id], found);
        Assert.Empty((await GetJson(client, $"{Api}/search?query=nothing-like-this")).EnumerateArray());
    }

    [Fact]
    public async Task List_filters_pages_and_follows_reading_progress()
    {
        Write(Path.Combine(Library, "Filter"), "f1.epub", Epub(false, Meta("Filter One", "Ada Filter", 2001), "<p>1</p>", "<p>2</p>"));
        Write(Path.Combine(Library, "Filter"), "f2.epub", Epub(true, Meta("Filter Two", "Ada Filter", 2002), "<p>1</p>", "<p>2</p>"));
        Write(Library, "f3.epub", Epub(true, Meta("Filter Three", "Ada Filter", 2003), "<p>1</p>"));
        Write(BlackHole, "f4.epub", Epub(true, Meta("Filter Hole", "Ada Filter", 2004), "<p>1</p>"));
        var books = await Maintain("Filter One", "Filter Two", "Filter Three");
        var client = await app.SignedInClient();
        // Every list call is limited to this test's author, so books from other tests never change
        // the expected titles.
        async Task<string[]> List(string query) => Titles(await GetJson(client, $"{Api}/contentitems?author=Ada%20Filter&{query}"));

        // The default view leaves out the black hole book, which only the blackhole view returns.
        Assert.Equal(["Filter One", "Filter Two", "Filter Three"], await List(""));
        Assert.Equal(["Filter Hole"], await List("filterView=blackhole"));
        // A subfolder as base path returns only the two books inside it.
        Assert.Equal(["Filter One", "Filter Two"], await List("basePath=" + Uri.EscapeDataString(Path.Combine(Library, "Filter"))));
        // The library root with a trailing slash still returns books from its subfolders as well
        // as the root.
        Assert.Equal(["Filter One", "Filter Two", "Filter Three"], await List("basePath=" + Uri.EscapeDataString(Library + "/")));
        // "ER TW" matches inside "Filter Two" regardless of case, while "er" matches nothing and
        // "fi" matches all three titles.
        Assert.Equal(["Filter Two"], await List("filterText=ER%20TW"));
        Assert.Empty(await List("filterText=er"));
        Assert.Equal(["Filter One", "Filter Two", "Filter Three"], await List("filterText=fi"));
        // With pageSize 2, pageNumber 1 holds only the third book, so page numbers start at zero;
        // count still reports the full total of 3.
        var page = await GetJson(client, $"{Api}/contentitems?author=Ada%20Filter&pageSize=2&pageNumber=1");
        Assert.Equal(3, page.GetProperty("count").GetInt32());
        Assert.Equal(["Filter Three"], Titles(page));

        (await client.PutAsync($"{Api}/contentitems/{books[0].Id}/completed/true", null)).EnsureSuccessStatusCode();
        (await client.GetAsync($"{Api}/contentitems/{books[1].Id}/pages/1")).EnsureSuccessStatusCode();
        // After book one is completed and page 1 of book two is opened, book two counts both as
        // not read and as reading.
        Assert.Equal(["Filter Two", "Filter Three"], await List("filterView=not-read"));
        Assert.Equal(["Filter Two"], await List("filterView=reading"));
        (await client.GetAsync($"{Api}/contentitems/{books[1].Id}/pages/2")).EnsureSuccessStatusCode();
        (await client.PutAsync($"{Api}/contentitems/{books[0].Id}/completed/false", null)).EnsureSuccessStatusCode();
        // Opening page 2, the last of two, takes book two out of not-read, and setting book one
        // back to not completed returns it to the list.
        Assert.Equal(["Filter One", "Filter Three"], await List("filterView=not-read"));
        // ToString on a JsonElement gives the raw JSON text, here the number 0 after completion is
        // cleared.
        Assert.Equal("0", (await GetJson(client, $"{Api}/contentitems/{books[0].Id}")).GetProperty("progress").ToString());
    }

    [Fact]
    public async Task A_page_has_inlined_images_numbered_paragraphs_and_the_profiles_bookmarks()
    {
        // The first body mixes a heading, nested divs, an empty paragraph and an image with a
        // relative path to the cover entry.
        Write(Library, "r.epub", Epub(false, Meta("Readable", "Rea Der", 2005),
            """<h1>Title</h1><div><p>a</p><p>b</p></div><div><p>c</p><p></p><p>d <img src="../img/cover.png"/></p></div>""", "<p>second</p>"));
        var book = (await Maintain("Readable"))[0];
        var client = await app.SignedInClient();
        var url = $"{Api}/contentitems/{book.Id}";
        // Bookmarks of another profile are added straight onto the entity; the page must show only
        // the signed-in profile's bookmarks and first visible paragraph.
        book.Bookmarks.Add(new BookBookmark { ProfileId = "another-profile", Page = 1, Paragraph = 1 });
        book.Bookmarks.Add(new BookBookmark { ProfileId = "another-profile", Page = 1, Paragraph = 4, Type = BookmarkTypes.FirstVisibleParagraph });

        (await client.PutAsync($"{url}/pages/1/firstvisibleparagraph/3", null)).EnsureSuccessStatusCode();
        (await client.PostAsync($"{url}/bookmarks", Json("""{"page":1,"paragraph":2,"title":"mine"}"""))).EnsureSuccessStatusCode();
        var page = await GetJson(client, $"{url}/pages/1");
        var content = page.GetProperty("content").GetString();
        // Paragraph indices are numbered 0 to 4 in document order on the rendered first page.
        Assert.Equal(["0", "1", "2", "3", "4"], System.Text.RegularExpressions.Regex.Matches(content, "data-paragraph-index=\"(\\d+)\"").Select(o => o.Groups[1].Value));
        // Paragraph 4 gets the anchor p_4, and its image is inlined as a base64 data URI instead
        // of a relative link.
        Assert.Contains("""<a name="p_4"></a>d <img src="data:image/png;base64,""", content);
        // The value 3 set by this profile wins over the other profile's first visible paragraph
        // bookmark at 4.
        Assert.Equal(3, page.GetProperty("firstVisibleParagraph").GetInt32());
        var bookmark = page.GetProperty("bookmarks").EnumerateObject().Single().Value;
        Assert.Equal(("mine", 2), (bookmark.GetProperty("title").GetString(), bookmark.GetProperty("paragraph").GetInt32()));
        var bookmarkId = bookmark.GetProperty("id").GetString();
        // The bookmarked paragraph is marked with the has-bookmark class and carries the
        // bookmark's id.
        Assert.Contains($"""data-paragraph-index="2" class="has-bookmark" data-bookmark-id="{bookmarkId}" """.TrimEnd(), content);

        (await client.PostAsync($"{url}/bookmarks", Json($$"""{"id":"{{bookmarkId}}","profileId":"{{bookmark.GetProperty("profileId").GetString()}}","page":1,"paragraph":0,"title":"moved"}"""))).EnsureSuccessStatusCode();
        bookmark = (await GetJson(client, $"{url}/pages/1")).GetProperty("bookmarks").GetProperty(bookmarkId);
        Assert.Equal(("moved", 0), (bookmark.GetProperty("title").GetString(), bookmark.GetProperty("paragraph").GetInt32()));
        (await client.DeleteAsync($"{url}/bookmarks/{bookmarkId}")).EnsureSuccessStatusCode();
        Assert.Empty((await GetJson(client, $"{url}/pages/1")).GetProperty("bookmarks").EnumerateObject());

        Assert.Contains("second", (await GetJson(client, $"{url}/pages/2")).GetProperty("content").GetString());
        // Asking for page 3 of a two-page book gives 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync($"{url}/pages/3")).StatusCode);
        // Viewing page 2 sets the formatted progress to "2 di 2".
        Assert.Equal("2 di 2", (await GetJson(client, url)).GetProperty("progressFormatted").GetString());
    }

    [Fact]
    public async Task Properties_are_written_into_the_epub_and_inspection_reads_the_file_again()
    {
        Write(Library, "e.epub", Epub(true, Meta("Editable", "Second Author", 2006), "<p>1</p>"));
        var book = (await Maintain("Editable"))[0];
        // Authors are set directly on the entity so that changing the primary author below can be
        // compared with the stored list.
        book.Authors = ["Second Author", "First Author"];
        var client = await app.SignedInClient();
        var url = $"{Api}/contentitems/{book.Id}";

        (await client.PutAsync($"{url}/properties/title", Json("\"Edited & Co\""))).EnsureSuccessStatusCode();
        (await client.PutAsync($"{url}/properties/primaryAuthorName", Json("\"First Author\""))).EnsureSuccessStatusCode();
        (await client.PutAsync($"{url}/properties/seriesOrder", Json("3.5"))).EnsureSuccessStatusCode();
        var metadata = EpubReader.Read(book.FullPath).Format.Opf.Metadata;
        // Property changes are written into the EPUB file, including the escaped ampersand and the
        // decimal series order.
        Assert.Equal(("Edited & Co", "First Author", 3.5m), (metadata.Title, metadata.FirstAuthor, metadata.SeriesOrder));
        // Setting primaryAuthorName does not reorder the Authors list.
        Assert.Equal(["Second Author", "First Author"], book.Authors);
        // Length is not an editable property; the request fails with 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PutAsync($"{url}/properties/length", Json("9"))).StatusCode);

        // The file is replaced on disk with different metadata and two bodies; inspecting one item
        // rereads it before responding, so the entity can be checked at once.
        File.WriteAllBytes(book.FullPath, Epub(false, Meta("Changed Outside", "First Author", 2007), "<p>1</p>", "<p>2</p>"));
        (await client.GetAsync($"{url}/forcemetadatainspection")).EnsureSuccessStatusCode();
        Assert.Equal(("Changed Outside", 2007, 2L), (book.Title, book.Year, book.Length));

        File.WriteAllBytes(book.FullPath, Epub(false, Meta("Changed Again", "First Author", 2008), "<p>1</p>"));
        (await client.GetAsync($"{Api}/forcemetadatainspection")).EnsureSuccessStatusCode();
        // Inspecting the whole library finishes after the request returns, so the test polls until
        // the new title appears.
        await Until(() => book.Title == "Changed Again");
    }

    [Fact]
    public async Task Books_move_out_of_the_black_hole_and_are_removed_with_their_cache()
    {
        Write(BlackHole, "m1.epub", Epub(true, Meta("Hole To Library", "Mo Ver", 2009), "<p>1</p>"));
        Write(BlackHole, "m2.epub", Epub(true, Meta("Hole To Base Path", "Mo Ver", 2010), "<p>1</p>"));
        var (toLibrary, toBasePath) = await Maintain("Hole To Library", "Hole To Base Path") switch { var b => (b[0], b[1]) };
        var client = await app.SignedInClient();

        (await client.PostAsync($"{Api}/contentitems/{toLibrary.Id}/movetolibrary", null)).EnsureSuccessStatusCode();
        // Moving out of the black hole renames the file by the usual pattern into the library root
        // and clears InBlackhole.
        Assert.Equal((Path.Combine(Library, "Mo Ver - Hole To Library (2009).epub"), false), (toLibrary.FullPath, toLibrary.InBlackhole));
        Assert.True(File.Exists(toLibrary.FullPath));
        // A second move of a book already in the library is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"{Api}/contentitems/{toLibrary.Id}/movetolibrary", null)).StatusCode);

        // The body is a JSON string path: DataPath is refused with 500 and the library path is
        // accepted.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PutAsync($"{Api}/contentitems/{toBasePath.Id}/basepath/x", Json(JsonSerializer.Serialize(DataPath)))).StatusCode);
        (await client.PutAsync($"{Api}/contentitems/{toBasePath.Id}/basepath/x", Json(JsonSerializer.Serialize(Library)))).EnsureSuccessStatusCode();
        Assert.Equal((Path.Combine(Library, "Mo Ver - Hole To Base Path (2010).epub"), false), (toBasePath.FullPath, toBasePath.InBlackhole));
        Assert.True(File.Exists(toBasePath.FullPath));

        (await client.DeleteAsync($"{Api}/contentitems/{toLibrary.Id}")).EnsureSuccessStatusCode();
        // Deleting a book removes both its file and its cache folder.
        Assert.False(File.Exists(toLibrary.FullPath) || Directory.Exists(Path.Combine(DataPath, "Cache", "BookLibrary", toLibrary.Id)));
    }

    [Fact]
    public async Task Share_link_and_download_give_the_epub()
    {
        Write(Library, "sh.epub", Epub(true, Meta("Shared", "Sha Red", 2011), "<p>1</p>"));
        var book = (await Maintain("Shared"))[0];
        var client = await app.SignedInClient();

        // The share link is a URL that a client without sign-in can fetch to get the unchanged
        // EPUB bytes.
        var link = await client.GetStringAsync($"{Api}/contentitems/{book.Id}/sharelink");
        var shared = await app.CreateClient().GetAsync(link);
        Assert.Equal("application/epub+zip", shared.Content.Headers.ContentType!.MediaType);
        Assert.Equal(File.ReadAllBytes(book.FullPath), await shared.Content.ReadAsByteArrayAsync());

        // Download returns the same bytes as the file on disk.
        Assert.Equal(File.ReadAllBytes(book.FullPath), await client.GetByteArrayAsync($"{Api}/contentitems/{book.Id}/download"));
    }

    [Fact]
    public async Task A_book_is_added_to_and_removed_from_a_device()
    {
        Write(Path.Combine(Library, "Sync"), "y1.epub", Epub(true, Meta("Synced", "Dev Ice", 2012), "<p>1</p>"));
        Write(Path.Combine(Library, "Sync"), "y2.epub", Epub(true, Meta("Not Synced", "Dev Ice", 2013), "<p>1</p>"));
        var book = (await Maintain("Synced"))[0];
        var client = await app.SignedInClient();
        (await client.PostAsync("/api/profiles/current/devices", Json("""{"name":"Book reader","pushMethod":"FILECOPY"}"""))).EnsureSuccessStatusCode();
        // The new device's id is found by name in the current profile's device list.
        var device = (await GetJson(client, "/api/profiles/current")).GetProperty("devices").EnumerateArray().Single(o => o.GetProperty("name").GetString() == "Book reader").GetProperty("id").GetString();

        (await client.PostAsync($"{Api}/{book.Id}/toDevice/{device}", null)).EnsureSuccessStatusCode();
        // Sending the book to the device lists the device on the book, and the published view
        // shows only that book for this author.
        Assert.Equal([device], (await GetJson(client, $"{Api}/contentitems/{book.Id}")).GetProperty("toDevices").EnumerateArray().Select(o => o.GetString()));
        Assert.Equal(["Synced"], Titles(await GetJson(client, $"{Api}/contentitems?author=Dev%20Ice&filterView=published")));
        (await client.DeleteAsync($"{Api}/{book.Id}/toDevice/{device}")).EnsureSuccessStatusCode();
        // Removing it from the device empties the entity's ToDevices; the device itself is deleted
        // afterwards.
        Assert.Empty(book.ToDevices);
        (await client.DeleteAsync($"/api/profiles/current/devices/{device}")).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// OpenLibrary is not reachable from here: a local listener gives the answers its API documents.
    /// </summary>
    [Fact]
    public async Task OpenLibrary_searches_works_and_editions_and_fills_a_book()
    {
        // Answers are keyed by path only, so query strings do not affect which answer is chosen.
        var answers = new Dictionary<string, string>
        {
            ["/search.json"] = """{"numFound":1,"docs":[{"key":"/works/OL66554W","title":"Pride and Prejudice","first_publish_year":1813,"author_name":["Jane Austen"],"cover_i":14348537}]}""",
            ["/works/OL66554W/editions.json"] = """{"size":1,"entries":[{"key":"/books/OL7353617M","title":"Pride and Prejudice","publish_date":"2002","publishers":["Penguin Classics"],"isbn_13":["9780141439518"]}]}""",
            ["/books/OL7353617M.json"] = """{"key":"/books/OL7353617M","title":"Pride and Prejudice","publish_date":"2002","isbn_13":["9780141439518"],"works":[{"key":"/works/OL66554W"}]}""",
            ["/works/OL66554W.json"] = """{"key":"/works/OL66554W","title":"Pride and Prejudice","authors":[{"author":{"key":"/authors/OL21594A"},"type":{"key":"/type/author_role"}}]}""",
            ["/authors/OL21594A.json"] = """{"key":"/authors/OL21594A","name":"Jane Austen"}""",
        };
        // Binding port 0 makes the system pick a free port, which is read and released for the
        // HttpListener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var requests = new List<string>();
        // The serving loop has no exit; it ends when the listener is disposed at the end of the
        // test and the pending call fails.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // The raw URL, query included, is recorded so the search request's parameters can
                // be checked.
                requests.Add(context.Request.RawUrl!);
                // Unknown paths get 404 with an empty JSON object.
                context.Response.StatusCode = answers.TryGetValue(context.Request.Url!.AbsolutePath, out var answer) ? 200 : 404;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer ?? "{}"));
                context.Response.Close();
            }
        });
        var baseUrl = OpenLibraryService.BaseUrl;
        // BaseUrl is static, so it is swapped to the local listener here and restored in the
        // finally block for the other tests.
        OpenLibraryService.BaseUrl = $"http://127.0.0.1:{port}";
        try
        {
            var client = await app.SignedInClient();
            var work = (await GetJson(client, "/api/bridge/openlibrary/workbyquery?query=pride%20and%20prejudice")).EnumerateArray().Single();
            // moreData joins the first publish year and the author names, and the image URL is
            // built from cover_i with the -M size.
            Assert.Equal(("/works/OL66554W", "Pride and Prejudice", "1813 Jane Austen", "https://covers.openlibrary.org/b/id/14348537-M.jpg"),
                (work.GetProperty("key").GetString(), work.GetProperty("name").GetString(), work.GetProperty("moreData").GetString(), work.GetProperty("imageUrl").GetString()));
            Assert.Contains("/search.json?q=pride%20and%20prejudice&limit=20", requests);
            var edition = (await GetJson(client, "/api/bridge/openlibrary/editionsbyworkkey?key=%2Fworks%2FOL66554W")).EnumerateArray().Single();
            // An edition's moreData joins the publish date, publishers and ISBN-13.
            Assert.Equal(("/books/OL7353617M", "2002 Penguin Classics 9780141439518"), (edition.GetProperty("key").GetString(), edition.GetProperty("moreData").GetString()));
            // An empty query returns 204 instead of results.
            Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/bridge/openlibrary/workbyquery?query=")).StatusCode);

            Write(Library, "ol.epub", Epub(false, Meta("Pride", "Unknown Writer", 1900), "<p>1</p>"));
            var book = (await Maintain("Pride"))[0];
            (await client.PutAsync($"{Api}/contentitems/{book.Id}/openlibraryid?openLibraryId=%2Fbooks%2FOL7353617M", null)).EnsureSuccessStatusCode();
            Assert.Equal(("Pride and Prejudice", "Jane Austen", "9780141439518", 2002, "/books/OL7353617M"), (book.Title, book.PrimaryAuthorName, book.ISBN, book.Year, book.OpenLibraryId));
            var metadata = EpubReader.Read(book.FullPath).Format.Opf.Metadata;
            // The values taken from OpenLibrary are also written into the EPUB file.
            Assert.Equal(("Pride and Prejudice", "Jane Austen", 2002), (metadata.Title, metadata.FirstAuthor, metadata.Year));
        }
        finally
        {
            OpenLibraryService.BaseUrl = baseUrl;
        }
    }
}
