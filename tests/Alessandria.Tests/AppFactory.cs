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

    static AppFactory()
    {
        Environment.SetEnvironmentVariable("DataPath", DataPath);
    }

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
