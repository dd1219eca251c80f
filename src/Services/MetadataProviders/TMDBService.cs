/*
 * Searches The Movie Database for films by title and maps the results into generic search rows.
 * The API key comes from ConfigurationService, while the User-Agent header is read from
 * appsettings.json, which the constructor loads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Alessandria.Helpers;
using Alessandria.Models;
using Microsoft.Extensions.Configuration;

namespace Alessandria.Services.MetadataProviders;

public class TMDBService
{
    /// <summary>
    /// The template spans several lines only for readability. {0} takes the API key and {1} the
    /// escaped title, asking for Italian-language results, first page only, with adult titles
    /// excluded.
    /// </summary>
    private const string _searchMovieByTitleTemplate = @"https://api.themoviedb.org/3/search/movie
        ?api_key={0}
        &language=it-IT
        &page=1
        &include_adult=false
        &query={1}";

    private readonly ConfigurationService _configurationService;
    private readonly IConfiguration _configuration;

    public TMDBService(ConfigurationService configurationService)
    {
        _configurationService = configurationService;
        // appsettings.json is optional here and is reloaded when it changes on disk.
        _configuration = new ConfigurationBuilder()
          .AddJsonFile("appsettings.json", true, true)
          .Build();
    }

    public async Task<IEnumerable<SearchOnResult>> SearchMovieByTitle(string Title)
    {
        using var httpClient = new HttpClient();
        
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(_configuration["UserAgents:Generic"]);

        string url = string.Format(
            _searchMovieByTitleTemplate.Remove([" ", "\r", "\n"]), 
            _configurationService.Configuration.Integrations.Tmdb.ApiKey, 
            System.Uri.EscapeDataString(Title));

        TMDBResponse response = await httpClient.GetFromJsonAsync<TMDBResponse>(url);

        // Poster paths are prefixed with the w92 image size, the numeric id becomes the key, and
        // the release date is shown as day/month/year.
        return response.results.Select(o => new SearchOnResult()
        {
            Name = o.title,
            ImageUrl = "http://image.tmdb.org/t/p/w92" + o.poster_path,
            Key = o.id.ToString(),
            MoreData = $"{o.release_date:dd/MM/yyyy}"
        });
    }
}
