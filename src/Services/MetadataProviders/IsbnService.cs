/*
 * Looks up book metadata for an ISBN from two web sources at once, the Anobii editions API and a
 * scraped ISBN search page, and maps either result into a Book. GetByIsbn starts both lookups,
 * waits for both, and keeps one that succeeded. Each lookup signals "no usable result" by
 * throwing, so a failure in one source lets the other's result be used.
 */
using Alessandria.Helpers;
using Alessandria.Models.Anobii;
using Alessandria.Models.Context.Books;

using HtmlAgilityPack.CssSelectors.NetCore;

using Hangfire.Server;

using Microsoft.Extensions.Configuration;

using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Web;

using System;

namespace Alessandria.Services.MetadataProviders;

public class IsbnService
{
    IConfiguration _appConfiguration;

    public IsbnService(IConfiguration configuration)
    {
        _appConfiguration = configuration;
    }

    /// <summary>
    /// A null or empty ISBN returns null without any request.
    /// </summary>
    public async Task<Book?> GetByIsbn(string isbn)
    {
        if (!string.IsNullOrEmpty(isbn))
        {
            var anobiiComTask = TryAnobiiCom(isbn);
            var isbnSearchOrgTask = TryIsbnSearchOrg(isbn);

            var allTasks = new List<Task<Book>>(2) { anobiiComTask, isbnSearchOrgTask };

            try
            {
                // Lookup failures are swallowed here. A faulted task is not RanToCompletion below,
                // so the first lookup in the list that completed is taken, else null.
                await Task.WhenAll(allTasks);
            }
            catch (Exception)
            {
            }

            var result = allTasks.FirstOrDefault(o => o.Status == TaskStatus.RanToCompletion);
            return result?.Result;
        }
        return null;
    }

    /// <summary>
    /// Scrapes the search page. An info alert means the ISBN was not found, and its text is thrown
    /// as an ArgumentException. The title comes from the first H1; a page without one throws, which
    /// also faults this task.
    /// </summary>
    private async Task<Book> TryIsbnSearchOrg(string isbn)
    {
        using var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(_appConfiguration["UserAgents:Generic"]);

        var response = await httpClient.GetStringAsync($"https://isbnsearch.org/isbn/{isbn}");

        var htmlDocument = new HtmlAgilityPack.HtmlDocument();
        // InnerText keeps the page's entities, so the values below are decoded after parsing.
        htmlDocument.LoadHtml(response);

        var error = htmlDocument.QuerySelector(".alert.alert-info");
        if (error is not null)
        {
            throw new ArgumentException(HttpUtility.HtmlDecode(error.InnerText), nameof(isbn));
        }
        else
        {
            var book = new Book
            {
                Title = HttpUtility.HtmlDecode(htmlDocument.QuerySelector("H1")!.InnerText)
            };

            // Authors and year come from the .bookinfo paragraphs whose first child text is the
            // label; the value is taken from the second child node. For an author value of "A;B"
            // the list is [A, B] and A becomes PrimaryAuthorName; a missing label gives no
            // authors.
            var bookInfo = htmlDocument.QuerySelectorAll(".bookinfo p").ToList();
            var authorsString = HttpUtility.HtmlDecode(bookInfo.FirstOrDefault(o => o.FirstChild.InnerText.Equals("Authors:", StringComparison.InvariantCultureIgnoreCase))?.ChildNodes[1]?.InnerText.Trim()) ?? string.Empty;
            book.Authors = authorsString.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
            book.PrimaryAuthorName = book.Authors.FirstOrDefault();
            var publishedString = bookInfo.FirstOrDefault(o => o.FirstChild.InnerText.Equals("Published:", StringComparison.InvariantCultureIgnoreCase))?.ChildNodes[1]?.InnerText.Trim() ?? string.Empty;
            // Year is set only when the published text is a plain integer, e.g. "2004"; a value
            // such as "March 2004" leaves it unset.
            if (int.TryParse(publishedString, out var year))
            {
                book.Year = year;
            }

            return book;
        }
    }

    /// <summary>
    /// Gets a bearer token with a client-credentials POST, then searches editions by ISBN on the
    /// first result page. Any non-success status throws from EnsureSuccessStatusCode, and an
    /// edition count other than one throws ArgumentException. So only a single, unambiguous match
    /// produces a Book.
    /// </summary>
    private async Task<Book> TryAnobiiCom(string isbn)
    {
        using var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(_appConfiguration["UserAgents:Generic"]);

        // Get JWT Token
        var jwtTokenResponse = await httpClient.PostAsJsonAsync("https://api.anobii.com/auth/token", new TokenRequest
        {
            GrantType = "client_credentials",
            ClientId = "YOUR_ANOBII_CLIENT_ID",
            ClientSecret = "YOUR_ANOBII_CLIENT_SECRET"
        });
        jwtTokenResponse.EnsureSuccessStatusCode();
        var tokenResponse = await jwtTokenResponse.Content.ReadFromJsonAsync<TokenResponse>();
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse!.Result.Token);

        // perform search
        var response = await httpClient.GetAsync($"https://api.anobii.com/editions/search?search={isbn}&page=0");
        response.EnsureSuccessStatusCode();

        var responseString = await response.Content.ReadAsStringAsync();
        var searchResult = JsonSerializer.Deserialize<SearchResult>(responseString);
        if (searchResult!.Result.EditionCount != 1)
        {
            throw new ArgumentException("'" + isbn + "' matched more tha one edition.", nameof(isbn));
        }
        else
        {
            var edition = searchResult.Result.EditionList.Single();

            var book = new Book
            {
                Title = edition.Title,
                Authors = edition.Authors?.Select(o => o.Name).ToList() ?? new List<string>(),
                Description = edition.Description
            };

            book.PrimaryAuthorName = book.Authors.FirstOrDefault();

            // The publish date is parsed with the current culture; if it does not parse, Year
            // stays unset.
            if (DateOnly.TryParse(edition.PublishDate, out var date))
            {
                book.Year = date.Year;
            }

            return book;
        }
    }
}
