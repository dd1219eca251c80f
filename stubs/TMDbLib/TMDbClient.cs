// Stand-in for the TMDbLib package (not served by any registry): only the members this project calls.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using TMDbLib.Objects.Find;
using TMDbLib.Objects.General;
using TMDbLib.Objects.Movies;
using TMDbLib.Objects.Search;

namespace TMDbLib.Client;

/// <summary>
/// Calls the TMDB v3 API with the key as the api_key query parameter. Replies are snake_case JSON.
/// </summary>
public class TMDbClient
{
    /// <summary>Base of every request; can point elsewhere (e.g. a local test server).</summary>
    public static string BaseUrl { get; set; } = "https://api.themoviedb.org/3/";

    private static readonly HttpClient _httpClient = new();

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new NullableDateConverter() },
    };

    private readonly string _apiKey;

    public TMDbClient(string apiKey)
    {
        _apiKey = apiKey;
    }

    /// <summary>GET find/{id}?external_source=...</summary>
    public Task<FindContainer> FindAsync(FindExternalSource source, string id)
    {
        // Only Imdb is accepted here and any other source throws, whereas TMDbLib also maps the
        // other sources, such as TvDb.
        var externalSource = source switch
        {
            FindExternalSource.Imdb => "imdb_id",
            _ => throw new ArgumentOutOfRangeException(nameof(source)),
        };
        return GetAsync<FindContainer>("find/" + Uri.EscapeDataString(id), ("external_source", externalSource));
    }

    /// <summary>GET search/movie?query=...&amp;language=...</summary>
    public Task<SearchContainer<SearchMovie>> SearchMovieAsync(string query, string language)
    {
        return GetAsync<SearchContainer<SearchMovie>>("search/movie", ("query", query), ("language", language));
    }

    /// <summary>GET movie/{id}, with the extra parts asked for in append_to_response.</summary>
    public Task<Movie> GetMovieAsync(int id, string language, string includeImageLanguage, MovieMethods extra)
    {
        var appends = new List<string>();
        // Flags other than Credits and Images are ignored in this stub, while TMDbLib appends
        // parts for them too.
        if (extra.HasFlag(MovieMethods.Credits))
        {
            appends.Add("credits");
        }
        if (extra.HasFlag(MovieMethods.Images))
        {
            appends.Add("images");
        }
        return GetAsync<Movie>("movie/" + id.ToString(CultureInfo.InvariantCulture),
            ("language", language),
            ("include_image_language", includeImageLanguage),
            ("append_to_response", appends.Count > 0 ? string.Join(",", appends) : null));
    }

    private async Task<T> GetAsync<T>(string path, params (string Name, string? Value)[] parameters)
    {
        var query = "?api_key=" + Uri.EscapeDataString(_apiKey);
        foreach (var (name, value) in parameters)
        {
            if (!string.IsNullOrEmpty(value))
            {
                query += "&" + name + "=" + Uri.EscapeDataString(value);
            }
        }

        using var response = await _httpClient.GetAsync(BaseUrl.TrimEnd('/') + "/" + path + query);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync();
        return (await JsonSerializer.DeserializeAsync<T>(stream, _jsonOptions))!;
    }

    /// <summary>TMDB sends dates as "yyyy-MM-dd", and an empty string when unknown.</summary>
    private sealed class NullableDateConverter : JsonConverter<DateTime?>
    {
        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var text = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            if (value.HasValue)
            {
                writer.WriteStringValue(value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            else
            {
                writer.WriteNullValue();
            }
        }
    }
}
