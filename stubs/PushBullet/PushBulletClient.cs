// Stand-in for the PushBulletSharp.Core package (not served by any registry): only the members this project calls.
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PushBulletSharp.Core.Models.Requests;
using PushBulletSharp.Core.Models.Responses;

namespace PushBulletSharp.Core;

/// <summary>Creates pushes through the Pushbullet v2 API, authenticated with the Access-Token header.</summary>
public class PushBulletClient
{
    /// <summary>Base of every request; can point elsewhere (e.g. a local test server).</summary>
    public static string BaseUrl { get; set; } = "https://api.pushbullet.com/v2/";

    private static readonly HttpClient _httpClient = new();

    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _apiKey;

    public PushBulletClient(string apiKey)
    {
        _apiKey = apiKey;
    }

    /// <summary>POST pushes with type "note".</summary>
    public async Task<PushResponse> PushNote(PushNoteRequest request)
    {
        var body = new NoteBody
        {
            Email = string.IsNullOrEmpty(request.Email) ? null : request.Email,
            Title = request.Title,
            Body = request.Body,
        };
        using var message = new HttpRequestMessage(HttpMethod.Post, BaseUrl.TrimEnd('/') + "/pushes")
        {
            Content = JsonContent.Create(body, options: _jsonOptions),
        };
        message.Headers.Add("Access-Token", _apiKey);
        using var response = await _httpClient.SendAsync(message);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<PushResponse>(_jsonOptions))!;
    }

    private sealed class NoteBody
    {
        public string Type { get; } = "note";
        public string? Email { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
    }
}
