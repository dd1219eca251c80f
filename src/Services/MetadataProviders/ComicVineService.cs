/*
 * Queries the ComicVine REST API for comic volumes and issues and maps the JSON into
 * ComicVineResponse models. Each public method takes one of the multi-line URL templates and
 * passes it to StringHelper.Remove with space, carriage return and line feed. It then fills in the
 * trimmed API key from ConfigurationService and its own arguments, and hands the URL to
 * PerformGet. PerformGet asks GetProxy for a proxy, sends the GET with the configured user agent,
 * and either returns the body or throws with it. The proxy list sits in a static field shared by
 * every instance; it is downloaded on first use and re-downloaded now and then.
 */
using Alessandria.Extensions;
using Alessandria.Helpers;
using Alessandria.Models;

using Microsoft.Extensions.Configuration;

using Newtonsoft.Json;

using System.Text.Json.Serialization;

using Formatting = Newtonsoft.Json.Formatting;

namespace Alessandria.Services.MetadataProviders;

public class ComicVineService
{
    /// <summary>
    /// The doubled quotes in this verbatim string put literal quotes around the escaped search
    /// text, so a name like Saga is sent as query="Saga". {0} is the API key, {1} the name, and at
    /// most 20 volumes come back.
    /// </summary>
    private const string _searchVolumeByNameTemplate = @"https://comicvine.gamespot.com/api/search/
        ?api_key={0}
        &format=json
        &query=""{1}""
        &resources=volume
        &field_list=id,name,count_of_issues,start_year,api_detail_url,image,site_detail_url
        &limit=20";
    private const string _getVolumeByIdTemplate = @"https://comicvine.gamespot.com/api/volumes/
        ?api_key={0}
        &format=json
        &filter=id:{1}
        &field_list=id,name,count_of_issues,start_year,description,api_detail_url,image,site_detail_url";
    /// <summary>
    /// {2} is the paging offset; with limit=100, GetIssuesByVolumeId raises it by 100 per request.
    /// </summary>
    private const string _getIssuesByVolumeIdTemplate = @"https://comicvine.gamespot.com/api/issues/
        ?api_key={0}
        &format=json
        &filter=volume:{1}
        &field_list=id,name,issue_number,store_date,api_detail_url,image,site_detail_url
        &limit=100
        &offset={2}";
    /// <summary>
    /// Filters on both volume and issue number, so several issues can match; up to 10 are returned
    /// as a list.
    /// </summary>
    private const string _getIssuesByVolumeIdAndNumberTemplate = @"https://comicvine.gamespot.com/api/issues/
        ?api_key={0}
        &format=json
        &filter=volume:{1},issue_number:{2}
        &field_list=id,name,issue_number,store_date,api_detail_url,image,site_detail_url,volume
        &limit=10";
    private const string _getIssueByIdTemplate = @"https://comicvine.gamespot.com/api/issues/
        ?api_key={0}
        &format=json
        &filter=id:{1}
        &field_list=id,name,issue_number,store_date,api_detail_url,image,site_detail_url,volume
        &limit=1";

    private readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();
    private readonly ConfigurationService _configurationService;
    /// <summary>
    /// Built from appsettings.json separately from ConfigurationService; here only its
    /// UserAgents:Generic key is read.
    /// </summary>
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Static, so all instances share one proxy list; it stays null until GetProxy first downloads
    /// it.
    /// </summary>
    static List<ProxyModel>? _proxies;

    public ComicVineService(ConfigurationService configurationService)
    {
        _configurationService = configurationService;
        _configuration = new ConfigurationBuilder().AddJsonFile("appsettings.json", optional: true, reloadOnChange: true).Build();
    }

    /// <summary>
    /// Returns one page of search hits as lightweight SearchOnResult rows. With strict set, a
    /// volume is kept only when its name equals the query after both pass through
    /// StringHelper.KeepWDOnly. MoreData joins start year and issue count, e.g. "2012, 54".
    /// </summary>
    public async Task<IEnumerable<SearchOnResult>> SearchVolumesByName(string name, bool strict = false)
    {
        var searchOnResults = new List<SearchOnResult>();

        var nameRefined = StringHelper.Remove(_searchVolumeByNameTemplate, " ", "\r", "\n");
        var requestUrl = string.Format(nameRefined, _configurationService.Configuration.Integrations.ComicVine.ApiKey.Trim(), Uri.EscapeDataString(name));
        var resultJson = await PerformGet(requestUrl);

        var result = JsonConvert.DeserializeObject<ComicVineResponse<ComicVineVolume>>(resultJson);
        return result!.results
            .Where(o => !strict || StringHelper.KeepWDOnly(o.name) == StringHelper.KeepWDOnly(name))
            .Select(o => new SearchOnResult { Key = o.id.ToString(), Name = o.name, ImageUrl = o.image.medium_url, MoreData = $"{o.start_year}, {o.count_of_issues}" });
    }

    /// <summary>
    /// Runs the same search as SearchVolumesByName but returns the full volume model, reducing the
    /// filtered hits with RealSingleOrDefault.
    /// </summary>
    public async Task<ComicVineVolume?> SearchVolumeByName(string name, bool strict = false)
    {
        var nameRefined = StringHelper.Remove(_searchVolumeByNameTemplate, " ", "\r", "\n");
        var requestUrl = string.Format(nameRefined, _configurationService.Configuration.Integrations.ComicVine.ApiKey.Trim(), Uri.EscapeDataString(name), 0);
        var resultJson = await PerformGet(requestUrl);

        var result = JsonConvert.DeserializeObject<ComicVineResponse<ComicVineVolume>>(resultJson);
        return result!.results
            .Where(o => !strict || StringHelper.KeepWDOnly(o.name) == StringHelper.KeepWDOnly(name))
            .RealSingleOrDefault();
    }

    /// <summary>
    /// The id is sent as a filter, so the response is still a list, reduced here with
    /// RealSingleOrDefault.
    /// </summary>
    public async Task<ComicVineVolume?> GetVolumeById(int comicVineId)
    {
        var nameRefined = StringHelper.Remove(_getVolumeByIdTemplate, " ", "\r", "\n");
        var requestUrl = string.Format(nameRefined, _configurationService.Configuration.Integrations.ComicVine.ApiKey.Trim(), comicVineId);
        var resultJson = await PerformGet(requestUrl);

        var result = JsonConvert.DeserializeObject<ComicVineResponse<ComicVineVolume>>(resultJson);
        return result!.results.RealSingleOrDefault();
    }

    /// <summary>
    /// Pages through a volume's issues, 100 per request, until the collected count reaches
    /// number_of_total_results. For 250 issues, offsets 0, 100 and 200 yield 100, 100 and 50
    /// issues; after the third page 250 &lt; 250 is false and the loop ends. A failed request
    /// throws out of the loop, and the pages already read are lost.
    /// </summary>
    public async Task<List<ComicVineIssue>> GetIssuesByVolumeId(int volumeId)
    {
        var issues = new List<ComicVineIssue>();

        var moreResults = true;
        var currentOffset = 0;

        while (moreResults)
        {
            var nameRefined = StringHelper.Remove(_getIssuesByVolumeIdTemplate, " ", "\r", "\n");
            var requestUrl = string.Format(nameRefined, _configurationService.Configuration.Integrations.ComicVine.ApiKey.Trim(), volumeId, currentOffset);
            var resultJson = await PerformGet(requestUrl);

            var result = JsonConvert.DeserializeObject<ComicVineResponse<ComicVineIssue>>(resultJson);
            issues.AddRange(result!.results);

            moreResults = issues.Count < result.number_of_total_results;
            currentOffset += 100;
        }

        return issues;
    }

    public async Task<List<ComicVineIssue>> GetIssuesByVolumeIdAndNumber(int volumeId, int number)
    {
        var nameRefined = StringHelper.Remove(_getIssuesByVolumeIdAndNumberTemplate, " ", "\r", "\n");
        var requestUrl = string.Format(nameRefined, _configurationService.Configuration.Integrations.ComicVine.ApiKey.Trim(), volumeId, number);
        var resultJson = await PerformGet(requestUrl);

        var result = JsonConvert.DeserializeObject<ComicVineResponse<ComicVineIssue>>(resultJson);

        return result!.results;
    }

    /// <summary>
    /// Takes the first match from GetIssuesByVolumeIdAndNumber, or null when the volume has no
    /// issue with that number.
    /// </summary>
    public async Task<ComicVineIssue?> GetIssueByVolumeIdAndNumber(int volumeId, int number)
    {
        var comicvineIssues = await GetIssuesByVolumeIdAndNumber(volumeId, number);

        return comicvineIssues.FirstOrDefault();
    }

    /// <summary>
    /// Filtering on the id with limit=1 gives at most one issue; an empty results list yields null.
    /// </summary>
    public async Task<ComicVineIssue?> GetIssueById(int comicVineId)
    {
        var nameRefined = StringHelper.Remove(_getIssueByIdTemplate, " ", "\r", "\n");
        var requestUrl = string.Format(nameRefined, _configurationService.Configuration.Integrations.ComicVine.ApiKey.Trim(), comicVineId);
        var resultJson = await PerformGet(requestUrl);

        var result = JsonConvert.DeserializeObject<ComicVineResponse<ComicVineIssue>>(resultJson);
        return result!.results.FirstOrDefault();
    }

    /// <summary>
    /// Creates and disposes a new HttpClient per request so that each call can go through a
    /// different proxy. The body is read before the status check, so on a non-success status it
    /// becomes the message of the thrown Exception.
    /// </summary>
    private async Task<string> PerformGet(string url)
    {
        var proxy = await GetProxy();
        // The proxy is addressed over plain http as ip:port, with the user name and password from
        // the list; with no proxy, the request goes out directly.
        using var client = proxy is null
            ? new HttpClient()
            : new HttpClient(new HttpClientHandler
            {
                Proxy = new System.Net.WebProxy
                {
                    Address = new Uri($"http://{proxy.Ip}:{proxy.Port}"),
                    BypassProxyOnLocal = true,
                    UseDefaultCredentials = false,

                    Credentials = new System.Net.NetworkCredential(
                        userName: proxy.UserName,
                        password: proxy.Password)
                }
            });

        client.DefaultRequestHeaders.UserAgent.ParseAdd(_configuration["UserAgents:Generic"]);
        var result = await client.GetAsync(url);
        var jsonContent = await result.Content.ReadAsStringAsync();

        if (result.IsSuccessStatusCode)
        {
            return jsonContent;
        }
        else
        {
            throw new Exception(jsonContent);
        }
    }

    class Root
    {
        [JsonPropertyName("shown_records")]
        public int ShownRecords { get; set; }
        [JsonPropertyName("total_records")]
        public int TotalRecords { get; set; }
        [JsonPropertyName("limit")]
        public int Limit { get; set; }
        [JsonPropertyName("skip")]
        public int Skip { get; set; }
        [JsonPropertyName("nextpage")]
        public bool Nextpage { get; set; }
        [JsonPropertyName("proxies")]
        public List<ProxyModel> Proxies { get; set; }

    }

    class ProxyModel
    {
        public string? Ip { get; set; } = null;

        public int Port { get; set; }

        public string? UserName { get; set; } = null;

        public string? Password { get; set; }

        public bool Https { get; set; } = true;
    }

    /// <summary>
    /// Returns null when no proxy list URL is configured, which makes PerformGet connect directly.
    /// The list is fetched on first use, and afterwards again on roughly one call in 43, when the
    /// random test comes out true. One proxy is picked at random by ordering on new GUIDs; an empty
    /// list gives null.
    /// </summary>
    private async Task<ProxyModel?> GetProxy()
    {
        if (string.IsNullOrEmpty(_configurationService.Configuration.Integrations.WebShare.ProxyListUrl))
        {
            return null;
        }

        if (_proxies is null || Random.Shared.Next(int.MaxValue) % 43 == 0)
        {
            using var httpClient = new HttpClient();
            var content = await httpClient.GetStringAsync(_configurationService.Configuration.Integrations.WebShare.ProxyListUrl);

            var proxies = new List<ProxyModel>();
            // Lines are split on either line ending. Each line must be ip:port:user:password, or
            // indexing or int.Parse throws.
            foreach (var item in content.Split(['\r', '\n']).Where(o => !string.IsNullOrEmpty(o)))
            {
                var row = item.Split(':');
                proxies.Add(new ProxyModel
                {
                    Ip = row[0],
                    Port = int.Parse(row[1]),
                    UserName = row[2],
                    Password = row[3]
                });
            }
            // Filled first and then swapped in whole, so a concurrent call never sees a partial list.
            _proxies = proxies;
        }

        return _proxies.OrderBy(o => Guid.NewGuid()).FirstOrDefault();
    }
}
