/*
 * Indexes posts from a WordPress REST feed and matches them against library series to propose
 * downloads. On first use, UpdateIndex fills an in-memory post cache from JSON files on disk. It
 * then pages through posts newer than the newest cached one, parses series name, issue and year
 * from each title, and saves every batch as a new file. ProcessSeries filters that cache against
 * one series, skipping owned or already proposed issues. For each post it keeps, it calls
 * GetDownloadUrls, which scrapes the post page for download buttons and resolves their redirects
 * without following them.
 */
using Alessandria.Helpers;
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Models.Context.Comics;
using Alessandria.Models.Context.Monitoring;
using HtmlAgilityPack.CssSelectors.NetCore;
using Newtonsoft.Json;
using NLog;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;

namespace Alessandria.Services;

public class GetComicsService
{
    private readonly Logger _log = LogManager.GetCurrentClassLogger();
    private const string _indexerName = "GetComicsIndexer";
    private const string _apiBaseUrl = "http://getcomics.org/wp-json/wp/v2/";
    /// <summary>
    /// Asks for ten posts per page, oldest first, with embedded media, published after the date
    /// filled into {0}.
    /// </summary>
    private const string _listPostsUrlTemplate = "http://getcomics.org/wp-json/wp/v2/posts?after={0}&context=embed&order=asc&per_page=10&_embed";
    private const string _singlePostUrlTemplate = "http://getcomics.org/wp-json/wp/v2/posts/{0}";
    private readonly string _cachePath;
    /// <summary>
    /// Holds every post loaded from disk or downloaded. It is reloaded from disk only while empty,
    /// then appended to per batch, and is never cleared.
    /// </summary>
    private readonly List<WpSinglePost> _cache = [];
    private readonly ConfigurationService _configurationService;
    private readonly Context _context;
    /// <summary>
    /// Both patterns need a '#' before the issue digits. The second also takes a four-digit year in
    /// parentheses after it. For example, 'Batman #12 (2021)' matches only the second pattern,
    /// giving series 'Batman', issue 12 and year 2021.
    /// </summary>
    private readonly List<Regex> _titleParseRegexs =
    [
        new Regex(@"^(?<seriesname>.*)[^#]#(?<issue>\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex(@"^(?<seriesname>.*)[^#]#(?<issue>\d+)[^(]*\((?<year>\d{4}).*$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
    ];

    public GetComicsService(ConfigurationService configurationService, Context context)
    {
        _configurationService = configurationService;
        _context = context;
        _cachePath = Path.Combine(_configurationService.Configuration.Paths.CacheFolderPath!, "Indexers", _indexerName);

        if (!Directory.Exists(_cachePath))
        {
            Directory.CreateDirectory(_cachePath);
        }
    }

    public async Task UpdateIndex()
    {
        if (_cache.Count == 0)
        {
            _log.Info("Cache is empty, loading from disk");
            var cacheFiles = Directory.GetFiles(_cachePath, "*.json");
            foreach (var item in cacheFiles)
            {
                _log.Info($"Loading {item}");
                _cache.AddRange(JsonConvert.DeserializeObject<List<WpSinglePost>>(File.ReadAllText(item))!);
            }
        }

        _log.Info($"Cache contains {_cache.Count} elements");

        bool hadMore = true;
        var nextLink = string.Empty;

        // Resumes from the date of the newest cached post. With an empty cache it starts seven
        // days back.
        DateTimeOffset fromDate = _cache.Count > 0 ?
            _cache.OrderByDescending(o => o.date).Select(o => o.date).FirstOrDefault() :
            DateTimeOffset.Now.AddDays(-7);

        _log.Info($"FromDate is {fromDate.ToString("yyyy-MM-dd HH:mm:ss")}");

        using HttpClient httpClient = new();

        while (hadMore)
        {
            _log.Info($"Downloading batch from provider");

            string downloadUrl = string.IsNullOrEmpty(nextLink) ?
                            string.Format(_listPostsUrlTemplate,
                                            fromDate.ToString("yyyy-MM-ddTHH:mm:ss")) :
                            nextLink;

            HttpResponseMessage response = await httpClient.GetAsync(downloadUrl);
            string content = await response.Content.ReadAsStringAsync();
            List<WpSinglePost> result = JsonConvert.DeserializeObject<List<WpSinglePost>>(content)!;

            if (result.Count > 0)
            {
                _log.Info($"Got {result.Count} entries");

                result.ForEach(o =>
                {
                    o.title.rendered = HttpUtility.HtmlDecode(o.title.rendered);

                    // Parse title
                    _log.Info($"Parsing {o.title.rendered}");
                    // Tries every pattern on the title with underscores turned into spaces. Of the
                    // successful matches it keeps the one with the most groups, so the pattern
                    // with a year wins when both match.
                    var titleMatch = _titleParseRegexs.Select(m => m.Match(o.title.rendered.Replace("_", " "))).
                                                        Where(m => m.Success).
                                                        OrderByDescending(m => m.Groups.Count).
                                                        FirstOrDefault();

                    if (titleMatch != null)
                    {
                        // Each field is parsed in its own try, so one failure keeps the others.
                        // With the first pattern the year group is empty, Convert.ToInt32 of an
                        // empty string throws, the error is logged, and Year stays 0.
                        try { o.SeriesName = Convert.ToString(titleMatch.Groups["seriesname"].Value)!.Trim(); } catch (Exception ex) { _log.Error(ex); }
                        try { o.Number = Convert.ToInt32(titleMatch.Groups["issue"]!.Value!); } catch (Exception ex) { _log.Error(ex); }
                        try { o.Year = Convert.ToInt32(titleMatch.Groups["year"]!.Value!); } catch (Exception ex) { _log.Error(ex); }
                    }
                    else
                    {
                        _log.Warn($"No match for {o.title.rendered}");
                    }
                });

                // Each non-empty batch gets its own file, named by the current time down to
                // hundredths of a second. These are the files the cache reload reads back.
                File.WriteAllText(Path.Combine(_cachePath, $"{DateTimeOffset.Now.ToString("yyyyMMddHHmmssff")}.json"), JsonConvert.SerializeObject(result, Formatting.Indented));
                _cache.AddRange(result);
            }

            // Paging follows the Link header until there is no next link; a response with no Link
            // header, as a single page has, ends it too.
            var links = LinkHeader.LinksFromHeader(response.Headers.TryGetValues("Link", out var linkValues) ? linkValues : []);
            nextLink = links.NextLink;
            hadMore = !string.IsNullOrEmpty(nextLink);
        }
    }

    /// <summary>
    /// Series matching compares both titles after StringHelper.KeepWDOnly, ignoring case, and the
    /// post name only has to start with the series title. A post is skipped if the series already
    /// has its issue number, or if the Base64 of its link is already a proposed UniqueId. For
    /// example, a series 'Saga' owning issues 1 and 2 proposes a cached 'Saga' number 3 only. Each
    /// kept post costs a page download in GetDownloadUrls.
    /// </summary>
    public List<ProposedDownload> ProcessSeries(Series series)
    {
        string libraryName = "ComicLibrary";
        List<ProposedDownload> foundDownloads = [];

        List<string> existingDownloads =
        (from o in _context.ProposedDownloads
         where o.LibraryName == libraryName &&
               o.LibraryId == series.Id
         select o.UniqueId).ToList();

        (from o in _cache
         where !string.IsNullOrEmpty(o.SeriesName) &&
                StringHelper.KeepWDOnly(o.SeriesName)
                        .StartsWith(StringHelper.KeepWDOnly(series.Title),
                            StringComparison.InvariantCultureIgnoreCase)
         where !(from i in series.ContentItems select i.Number).Contains(o.Number)
         where !existingDownloads.Contains(StringHelper.Base64Encode(o.link))
         select o).
        ToList().ForEach(o =>
        {
            List<string> downloadUrls = GetDownloadUrls(o);

            // Picks the first resolved URL on one particular file host. If none matches,
            // DirectDownloadUrl is null while DownloadUrls still lists every link.
            string downloadUrl =
            downloadUrls.FirstOrDefault(u => u.Contains("comicfiles.ru"))!;

            // ImageLink is the first embedded featured media of type image, or null when the post
            // has no embedded media.
            foundDownloads.Add(new()
            {
                LibraryName = libraryName,
                LibraryId = series.Id,
                Provider = _indexerName,
                ProviderId = o.id.ToString(),
                UniqueId = StringHelper.Base64Encode(o.link),
                DetailsLink = o.link,
                ImageLink = o._embedded?.featuredmedia?.Where(f => f.media_type == "image").
                    Select(f => f.source_url).FirstOrDefault(),
                Abstract = HttpUtility.HtmlDecode(o.excerpt.rendered),
                Title = HttpUtility.HtmlDecode(o.title.rendered),
                DirectDownloadUrl = downloadUrl,
                DownloadUrls = downloadUrls,
            });
        });

        return foundDownloads;
    }

    /// <summary>
    /// Loads the post's public page synchronously and returns the links behind its download
    /// buttons. If the page cannot be fetched, the list is empty.
    /// </summary>
    private List<string> GetDownloadUrls(WpSinglePost post)
    {
        HttpClientHandler handler = new();

        using HttpClient httpClient = new(handler);

        _log.Info($"Downloading content for {post.slug}");

        string url = string.Format(_singlePostUrlTemplate, post.id);
        string content;

        try
        {
            content = httpClient.GetStringAsync(new Uri(post.link)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _log.Error(ex);
            return [];
        }

        var doc = new HtmlAgilityPack.HtmlDocument();
        doc.LoadHtml(HttpUtility.HtmlDecode(content));

        HttpClientHandler handlerNoRedir = new();

        try
        {
            // Redirects are not followed, so a 301 or 302 response exposes its Location header as
            // the direct link instead of downloading the file.
            handlerNoRedir.AllowAutoRedirect = false;

            using HttpClient httpClientForLinks = new(handlerNoRedir);

            List<string> links = doc.QuerySelectorAll("div.aio-button-center a").Select(o =>
            {
                string linkHref = o.GetAttributeValue("href", string.Empty);
                string? directLink = null;

                try
                {
                    Uri linkHrefUri = new Uri(linkHref);
                    // Only https links are probed. Other schemes, and any status besides 200, 301
                    // or 302, give null, and nulls are dropped before returning. An exception for
                    // one link, such as an invalid URI, is logged and loses only that link.
                    if (linkHrefUri.Scheme == "https")
                    {
                        using HttpResponseMessage directLinkResponseMessage = httpClientForLinks.GetAsync(linkHrefUri, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                        switch (directLinkResponseMessage.StatusCode)
                        {
                            case HttpStatusCode.Moved:
                            case HttpStatusCode.Found:
                                directLink = directLinkResponseMessage.Headers.Location!.ToString().Replace(" ", "%20");
                                break;
                            case HttpStatusCode.OK:
                                directLink = linkHref;
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }

                return directLink;

            }).
            Where(o => o != null).ToList()!;

            return links;
        }
        finally
        {
            handlerNoRedir.Dispose();
        }
    }

    #region Provider Models

    public class WpFeaturedmedia
    {
        public int id { get; set; }
        public string media_type { get; set; }
        public string mime_type { get; set; }
        public string source_url { get; set; }
    }

    public class Embedded
    {
        /// <summary>
        /// Maps the JSON key 'wp:featuredmedia', which is not a valid C# name, onto this property.
        /// </summary>
        [JsonProperty(PropertyName = "wp:featuredmedia")]
        public List<WpFeaturedmedia> featuredmedia { get; set; }

    }

    public class Content
    {
        public string rendered { get; set; }
    }

    /// <summary>
    /// SeriesName, Number and Year are filled by UpdateIndex from the title. They are saved with
    /// the post in the cache files, so reloaded posts keep them.
    /// </summary>
    public class WpSinglePost
    {
        public int id { get; set; }
        public DateTimeOffset date { get; set; }
        public string slug { get; set; }
        public string type { get; set; }
        public string link { get; set; }
        public Content title { get; set; }
        public Content excerpt { get; set; }
        public Content content { get; set; }

        public string SeriesName { get; set; }
        public int Number { get; set; }
        public int Year { get; set; }
        public Embedded _embedded { get; set; }
    }

    #endregion
}
