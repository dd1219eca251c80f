/*
 * Queries the Open Library catalogue over HTTP and maps its JSON either into search rows or onto a
 * book record. A text search returns works, and a work key from those rows then lists that work's
 * editions. An edition key stored on a book drives GetData, which fetches the edition, then its
 * first linked work, then each author of that work. Each method creates and disposes its own
 * HttpClient, and both search methods return null on empty input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Alessandria.Models;
using Alessandria.Models.OpenLibrary;

namespace Alessandria.Services.MetadataProviders;

public class OpenLibraryService
{
    /// <summary>
    /// The catalogue's host, which every request but the cover images goes to.
    /// </summary>
    public static string BaseUrl { get; set; } = "https://openlibrary.org";

    internal async Task<IEnumerable<SearchOnResult>> SearchWorkByQuery(string query)
    {
        if (!string.IsNullOrEmpty(query))
        {
            using HttpClient client = new();
            // The query is URL-escaped and the catalogue is asked for at most 20 matches.
            string url = $"{BaseUrl}/search.json?q={Uri.EscapeDataString(query)}&limit=20";

            SearchResult searchResult = await client.GetFromJsonAsync<SearchResult>(url);

            // MoreData joins the first publish year and the first author with a space, so either
            // part may be blank. The cover URL uses the medium size suffix "-M".
            return searchResult.Docs.Select(o => new SearchOnResult
            {
                Key = o.Key,
                Name = o.Title,
                MoreData = $"{o.FirstPublishYear} {o.AuthorName?.FirstOrDefault()}",
                ImageUrl = $"https://covers.openlibrary.org/b/id/{o.CoverI}-M.jpg"
            });
        }
        return null;
    }

    internal async Task<IEnumerable<SearchOnResult>> GetEditionsByWorkKey(string key)
    {
        if (!string.IsNullOrEmpty(key))
        {
            using HttpClient client = new();
            
            // The key is unescaped and appended straight after BaseUrl, so it must start with a
            // slash: "/works/OL1W" gives ".../works/OL1W/editions.json".
            string url = $"{BaseUrl}{Uri.UnescapeDataString(key)}/editions.json";

            EditionsList editionsList = await client.GetFromJsonAsync<EditionsList>(url);

            return editionsList.Entries.Select(o => new SearchOnResult
            {
                Key = o.Key,
                Name = o.Title,
                MoreData = $"{o.PublishDate} {string.Join(", ", o.Publishers ?? [])} {string.Join(", ", o.Isbn13 ?? [])}"
            });
        }
        return null;
    }

    internal async Task GetData(Models.Context.Books.Book book)
    {
        if (!string.IsNullOrEmpty(book.OpenLibraryId))
        {
            using HttpClient client = new();
            Edition edition = await client.GetFromJsonAsync<Edition>($"{BaseUrl}{Uri.UnescapeDataString(book.OpenLibraryId)}.json");

            book.ISBN = edition.Isbn13?.FirstOrDefault();

            // Only the first up to four characters are parsed as the year: "1998-05-01" gives
            // 1998, while "May 1998" yields "May " and leaves Year unchanged.
            if (!string.IsNullOrEmpty(edition.PublishDate) && int.TryParse(edition.PublishDate[..System.Math.Min(4, edition.PublishDate.Length)], out int year))
            {
                book.Year = year;
            }

            string rawJsonWork = await client.GetStringAsync($"{BaseUrl}{edition.Works?.FirstOrDefault()?.Key}.json");

            Work work = JsonSerializer.Deserialize<Work>(rawJsonWork);
            book.Title = work.Title;
            // Authors is cleared first so that running this again on the same book replaces the
            // names instead of appending to them.
            book.Authors = [];

            // Authors are fetched one request at a time in the work's order, so PrimaryAuthorName
            // below ends up as the work's first listed author.
            foreach (string author in work.Authors.Select(o => o.Author.Key))
            {
                string rawJsonAuthor = await client.GetStringAsync($"{BaseUrl}{author}.json");

                Author authorObj = JsonSerializer.Deserialize<Author>(rawJsonAuthor);
                book.Authors.Add(authorObj.Name);
            }

            book.PrimaryAuthorName = book.Authors.FirstOrDefault();
        }
    }
}
