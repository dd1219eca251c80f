using System.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Alessandria.Tests;

/// <summary>
/// One running program for the whole test run (the index paths are static), on a fresh data folder.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    public const string UserName = "admin";
    public const string Password = "secret";

    public static readonly string DataPath = Path.Combine(Path.GetTempPath(), "alessandria-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The settings file is written before the program starts, since the libraries read their
    /// folders once: DataPath/Libraries/{Books,Comics,Movies,Music,Shows} and
    /// DataPath/BlackHoles/{Books,Comics,Movies}.
    /// </summary>
    static AppFactory()
    {
        Environment.SetEnvironmentVariable("DataPath", DataPath);
        Directory.CreateDirectory(DataPath);
        File.WriteAllText(Path.Combine(DataPath, "configuration.json"), System.Text.Json.JsonSerializer.Serialize(new
        {
            Paths = new
            {
                BookLibraryFolderPaths = new[] { LibraryPath("Books") },
                ComicLibraryFolderPaths = new[] { LibraryPath("Comics") },
                MovieLibraryFolderPaths = new[] { LibraryPath("Movies") },
                MusicLibraryFolderPaths = new[] { LibraryPath("Music") },
                ShowLibraryFolderPaths = new[] { LibraryPath("Shows") },
                BookLibraryBlackHoleFolderPath = BlackHolePath("Books"),
                ComicLibraryBlackHoleFolderPath = BlackHolePath("Comics"),
                MovieLibraryBlackHoleFolderPath = BlackHolePath("Movies"),
                CacheFolderPath = Path.Combine(DataPath, "Cache")
            }
        }));
    }

    public static string LibraryPath(string name) => Path.Combine(DataPath, "Libraries", name);

    public static string BlackHolePath(string name) => Path.Combine(DataPath, "BlackHoles", name);

    /// <summary>
    /// A client signed in as the first profile, created by the first login.
    /// </summary>
    public async Task<HttpClient> SignedInClient()
    {
        var client = CreateClient();
        var sessionKey = await Login(client, UserName, Password);
        client.DefaultRequestHeaders.Add("x-alessandria-sessionkey", sessionKey);
        return client;
    }

    public static async Task<string> Login(HttpClient client, string userName, string password)
    {
        var response = await client.PostAsync("/api/profiles/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["userName"] = userName, ["password"] = password }));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public static StringContent Json(string json) => new(json, new MediaTypeHeaderValue("application/json"));
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFactory>
{
}
