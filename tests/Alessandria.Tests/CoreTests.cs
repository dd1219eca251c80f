/*
 * Exercises the running web application end to end through in-memory HTTP clients from AppFactory,
 * covering sign-in, profiles, notes, configuration, common static files, proposed downloads, the
 * SignalR hub and the Hangfire jobs. Most tests get a client from SignedInClient and read results
 * back through GetJson, which fails the test unless the response is 200. Some tests also take the
 * Context and MessageService from the app's service provider, change them directly, and then check
 * what the API or the saved index files show. Until polls for work that finishes on background
 * threads.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Alessandria.Extensions;
using Alessandria.Models.Context;
using Alessandria.Models.Context.Monitoring;
using Alessandria.Models.Context.Movies;
using Alessandria.Models.Context.Notes;
using Alessandria.Models.Context.Profiles;
using Alessandria.Models.Context.System;
using Alessandria.Services;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using static Alessandria.Tests.AppFactory;

namespace Alessandria.Tests;

/// <summary>
/// The xUnit collection "app" hands the same AppFactory to every class in it and keeps those
/// classes from running in parallel, so all tests here see one server, one data folder and one
/// Context.
/// </summary>
[Collection("app")]
public class CoreTests(AppFactory app)
{
    /// <summary>
    /// Asserts 200 before parsing, so a failing status stops the test with the status code rather
    /// than with a JSON parse error.
    /// </summary>
    private static async Task<JsonElement> GetJson(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Polls the condition every 100 ms, up to 100 times (about ten seconds), then asserts it once
    /// more, so a condition that never becomes true fails the test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task SignIn_with_password_session_key_and_api_key()
    {
        var client = await app.SignedInClient();
        Assert.Equal(UserName, (await GetJson(client, "/api/profiles/current")).GetProperty("displayName").GetString());

        var wrong = await client.PostAsync("/api/profiles/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["userName"] = UserName, ["password"] = "wrong" }));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        // A fresh GUID in "N" form (32 hex digits, no dashes) gives a unique key. The key is
        // registered for the signed-in profile and then sent alone, in the x-alessandria-apikey
        // header, by a client that has no session.
        var apiKey = Guid.NewGuid().ToString("N");
        (await client.PostAsync("/api/profiles/current/apikeys", Json($$"""{"key":"{{apiKey}}","displayName":"cli"}"""))).EnsureSuccessStatusCode();
        var apiClient = app.CreateClient();
        apiClient.DefaultRequestHeaders.Add("x-alessandria-apikey", apiKey);
        Assert.Equal(UserName, (await GetJson(apiClient, "/api/profiles/current")).GetProperty("displayName").GetString());

        // apikeylogin turns a known API key into a non-empty response body, while an unknown key
        // gets 401.
        var login = await apiClient.PostAsync("/api/profiles/apikeylogin", new FormUrlEncodedContent(new Dictionary<string, string> { ["apiKey"] = apiKey }));
        Assert.False(string.IsNullOrEmpty(await login.Content.ReadAsStringAsync()));
        var badLogin = await apiClient.PostAsync("/api/profiles/apikeylogin", new FormUrlEncodedContent(new Dictionary<string, string> { ["apiKey"] = "nope" }));
        Assert.Equal(HttpStatusCode.Unauthorized, badLogin.StatusCode);
    }

    [Fact]
    public async Task Profiles_are_added_read_updated_and_deleted()
    {
        var client = await app.SignedInClient();
        (await client.PostAsync("/api/profiles", Json("""{"displayName":"Guest One"}"""))).EnsureSuccessStatusCode();
        // Posting the same display name a second time must give 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync("/api/profiles", Json("""{"displayName":"Guest One"}"""))).StatusCode);

        var profiles = await GetJson(client, "/api/profiles");
        // The test expects the server to store "Guest One" under the key "guestone" and looks the
        // new profile's id up by that key.
        var id = profiles.EnumerateArray().Single(o => o.GetProperty("key").GetString() == "guestone").GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/profiles/unknown")).StatusCode);

        (await client.PutAsync($"/api/profiles/{id}/properties/DisplayName", Json("\"Guest Two\""))).EnsureSuccessStatusCode();
        // The PUT above names the property in the path and sends the new value as a JSON string;
        // reading the profile back confirms the change.
        Assert.Equal("Guest Two", (await GetJson(client, $"/api/profiles/{id}")).GetProperty("displayName").GetString());

        (await client.PostAsync($"/api/profiles/{id}/linkedidentities", Json("""{"key":"guest","password":"pw"}"""))).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync($"/api/profiles/{id}/linkedidentities", Json("""{"key":"guest","password":"x"}"""))).StatusCode);
        (await client.PostAsync($"/api/profiles/{id}/apikeys", Json("""{"key":"guest-key"}"""))).EnsureSuccessStatusCode();
        (await client.PostAsync($"/api/profiles/{id}/rsakeys", Json("""{"key":"rsa1"}"""))).EnsureSuccessStatusCode();
        (await client.PostAsync($"/api/profiles/{id}/devices", Json("""{"name":"Reader","pushMethod":"FTP"}"""))).EnsureSuccessStatusCode();

        var profile = await GetJson(client, $"/api/profiles/{id}");
        var device = profile.GetProperty("devices")[0];
        (await client.PutAsync($"/api/profiles/{id}/devices", Json($$"""{"id":"{{device.GetProperty("id").GetString()}}","name":"Kindle"}"""))).EnsureSuccessStatusCode();
        (await client.PutAsync($"/api/profiles/{id}/devices/{device.GetProperty("id").GetString()}/favouriteMusicDestination/true", null)).EnsureSuccessStatusCode();
        profile = await GetJson(client, $"/api/profiles/{id}");
        Assert.Equal("Kindle", profile.GetProperty("devices")[0].GetProperty("name").GetString());
        Assert.True(profile.GetProperty("devices")[0].GetProperty("favouriteMusicDestination").GetBoolean());

        // At this point each sub-list of the profile snapshot holds one item, so the first entry
        // of each is deleted. Each pair maps a JSON property name to its URL segment.
        foreach (var (list, path) in new[] { ("linkedIdentities", "linkedidentities"), ("apiKeys", "apikeys"), ("rsaKeys", "rsakeys"), ("devices", "devices") })
        {
            var itemId = profile.GetProperty(list)[0].GetProperty("id").GetString();
            (await client.DeleteAsync($"/api/profiles/{id}/{path}/{itemId}")).EnsureSuccessStatusCode();
        }
        // Only the devices list is checked after the loop. Deleting a device id the profile lacks
        // must give 404.
        Assert.Equal(0, (await GetJson(client, $"/api/profiles/{id}")).GetProperty("devices").GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/profiles/{id}/devices/unknown")).StatusCode);

        (await client.DeleteAsync($"/api/profiles/{id}")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/profiles/{id}")).StatusCode);
    }

    [Fact]
    public async Task Current_profile_devices_skin_and_messages()
    {
        var client = await app.SignedInClient();
        (await client.PutAsync("/api/profiles/current/properties/Skin", Json("\"blue-theme\""))).EnsureSuccessStatusCode();
        // Setting Skin to "blue-theme" must come back as color "blue" on the current profile.
        Assert.Equal("blue", (await GetJson(client, "/api/profiles/current")).GetProperty("color").GetString());

        (await client.PostAsync("/api/profiles/current/devices", Json("""{"name":"Phone","pushMethod":"FILECOPY"}"""))).EnsureSuccessStatusCode();
        // Last is used because the current profile can already hold devices from other tests, and
        // the new device is expected at the end of the list.
        var deviceId = (await GetJson(client, "/api/profiles/current")).GetProperty("devices").EnumerateArray().Last().GetProperty("id").GetString();
        (await client.PutAsync($"/api/profiles/current/devices/{deviceId}/favouriteMusicDestination/true", null)).EnsureSuccessStatusCode();
        var device = (await GetJson(client, "/api/profiles/current")).GetProperty("devices").EnumerateArray().Single(o => o.GetProperty("id").GetString() == deviceId);
        Assert.True(device.GetProperty("favouriteMusicDestination").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsync("/api/profiles/current/devices/unknown/favouriteMusicDestination/true", null)).StatusCode);

        // Both messages are broadcast straight through the MessageService, not through the API,
        // and each must show in the current profile's received list.
        var messages = app.Services.GetRequiredService<MessageService>();
        messages.Broadcast("first", MessageTypes.Updates, "one");
        messages.Broadcast("second", MessageTypes.Updates, "two");
        var received = await GetJson(client, "/api/profiles/current/messages/received");
        var firstId = received.EnumerateArray().Single(o => o.GetProperty("title").GetString() == "first").GetProperty("id").GetString();
        (await client.PutAsync($"/api/profiles/current/messages/{firstId}/dismissed", null)).EnsureSuccessStatusCode();
        received = await GetJson(client, "/api/profiles/current/messages/received");
        // Dismissing one message by id removes it from the received list. The PUT that follows
        // dismisses the rest at once, which must leave the list empty.
        Assert.DoesNotContain(received.EnumerateArray(), o => o.GetProperty("id").GetString() == firstId);
        (await client.PutAsync("/api/profiles/current/messages/dismissed", null)).EnsureSuccessStatusCode();
        Assert.Equal(0, (await GetJson(client, "/api/profiles/current/messages/received")).GetArrayLength());
    }

    [Fact]
    public async Task Config_is_read_and_saved_to_the_settings_file()
    {
        var client = await app.SignedInClient();
        var config = await GetJson(client, "/api/config");
        // Replaces the empty apiKey property in the serialized config with a marker string. The
        // original JSON is put back at the end, so later tests see the config unchanged.
        var body = config.ToString().Replace("\"apiKey\":\"\"", "\"apiKey\":\"tmdb-test-key\"");
        (await client.PutAsync("/api/config", Json(body))).EnsureSuccessStatusCode();
        // The marker must reach both the settings file on disk and a fresh GET.
        Assert.Contains("tmdb-test-key", File.ReadAllText(Program.ConfigFilePhysicalFileName));
        Assert.Contains("tmdb-test-key", (await GetJson(client, "/api/config")).ToString());
        (await client.PutAsync("/api/config", Json(config.ToString()))).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task System_version_and_heartbeat()
    {
        var client = app.CreateClient();
        Assert.Equal("1.0.0", await client.GetStringAsync("/api/system/version"));
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/system/heartbeat")).StatusCode);
    }

    [Fact]
    public async Task Common_avatars_backgrounds_and_language_files()
    {
        var client = app.CreateClient();
        // Takes the file name of the first listed avatar and requests it at size 128, expecting a
        // PNG.
        var avatar = (await GetJson(client, "/api/common/avatars"))[0].GetProperty("fileName").GetString();
        var image = await client.GetAsync($"/api/common/avatarimage/{avatar}/128");
        Assert.Equal("image/png", image.Content.Headers.ContentType!.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/common/avatarimage/none.png/128")).StatusCode);
        // An encoded "../../appsettings.json" name must not reach files outside the avatar folder
        // and must get 404, just like an unknown avatar.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/common/avatarimage/..%2F..%2Fappsettings.json/128")).StatusCode);

        // The listed background at index 43 must be served, while 99.jpg is expected to be
        // missing.
        var background = (await GetJson(client, "/api/common/backgrounds"))[43].GetProperty("fileName").GetString();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/api/common/backgroundimage/{background}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/common/backgroundimage/99.jpg")).StatusCode);

        Assert.Equal("di", (await GetJson(client, "/api/common/langfile/xx")).GetProperty("ui").GetProperty("of").GetString());
    }

    [Fact]
    public async Task Notes_are_visible_only_to_their_profile()
    {
        var client = await app.SignedInClient();
        (await client.PostAsync("/api/notes", Json("""{"title":"Shopping","blocks":[{"type":0,"content":"milk"}]}"""))).EnsureSuccessStatusCode();
        // A note posted without an id is created with a server-assigned id. Posting again with
        // that id replaces the note's blocks instead of adding a second note.
        var id = (await GetJson(client, "/api/notes")).EnumerateArray().Single(o => o.GetProperty("title").GetString() == "Shopping").GetProperty("id").GetString();
        (await client.PostAsync("/api/notes", Json($$"""{"id":"{{id}}","title":"Shopping","blocks":[{"type":0,"content":"bread"}]}"""))).EnsureSuccessStatusCode();
        Assert.Equal("bread", (await GetJson(client, $"/api/notes/{id}")).GetProperty("blocks")[0].GetProperty("content").GetString());

        (await client.PostAsync("/api/profiles", Json("""{"displayName":"Other"}"""))).EnsureSuccessStatusCode();
        // A second profile with its own linked identity gets a separate session through Login.
        // That session checks that notes are scoped to the profile that wrote them.
        var otherId = (await GetJson(client, "/api/profiles")).EnumerateArray().Single(o => o.GetProperty("key").GetString() == "other").GetProperty("id").GetString();
        (await client.PostAsync($"/api/profiles/{otherId}/linkedidentities", Json("""{"key":"other","password":"pw"}"""))).EnsureSuccessStatusCode();
        var other = app.CreateClient();
        other.DefaultRequestHeaders.Add("x-alessandria-sessionkey", await Login(other, "other", "pw"));
        Assert.Equal(0, (await GetJson(other, "/api/notes")).GetArrayLength());
        // For another profile's note id, GET answers 204 with no body, and a POST carrying that id
        // answers 404.
        Assert.Equal(HttpStatusCode.NoContent, (await other.GetAsync($"/api/notes/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsync("/api/notes", Json($$"""{"id":"{{id}}","title":"Mine"}"""))).StatusCode);
    }

    [Fact]
    public async Task Proposed_downloads_are_paged_and_hidden()
    {
        var client = await app.SignedInClient();
        var context = app.Services.GetRequiredService<Context>();
        // Three ComicLibrary proposals go straight into the shared Context list; their Id values
        // are read back later for the hide calls.
        var downloads = Enumerable.Range(0, 3).Select(i => new ProposedDownload { Title = $"Proposal {i}", UniqueId = $"u{i}", LibraryName = "ComicLibrary" }).ToList();
        context.ProposedDownloads.AddRange(downloads);

        // With pageSize 2, count still reports all 3, and the first row of page 1 is expected to
        // be the last proposal added.
        var page = await GetJson(client, "/api/proposeddownloads?pageSize=2&pageNumber=1");
        Assert.Equal(3, page.GetProperty("count").GetInt32());
        Assert.Equal("Proposal 2", page.GetProperty("currentPage")[0].GetProperty("title").GetString());

        (await client.PutAsync($"/api/proposeddownloads/{downloads[0].Id}/hidden/true", null)).EnsureSuccessStatusCode();
        // Hiding one proposal drops the count to 2, unhiding restores 3, and an unknown id gives
        // 404.
        Assert.Equal(2, (await GetJson(client, "/api/proposeddownloads")).GetProperty("count").GetInt32());
        (await client.PutAsync($"/api/proposeddownloads/{downloads[0].Id}/hidden/false", null)).EnsureSuccessStatusCode();
        Assert.Equal(3, (await GetJson(client, "/api/proposeddownloads")).GetProperty("count").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsync("/api/proposeddownloads/unknown/hidden/true", null)).StatusCode);
        context.ProposedDownloads.Clear();
    }

    [Fact]
    public async Task Live_counts_reach_a_connected_client()
    {
        var events = new List<string>();
        // HttpMessageHandlerFactory sends the SignalR connection through the test server's
        // in-memory handler, because that server has no network port to connect to.
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(app.Server.BaseAddress, "api/hub"), o => o.HttpMessageHandlerFactory = _ => app.Server.CreateHandler())
            .Build();
        foreach (var name in Enum.GetNames<WebSocketHub.WellKnownEvents>())
        {
            // One handler is registered per WellKnownEvents name. Callbacks arrive on other
            // threads, so the list is locked both here and where it is read.
            connection.On<long>(name, _ => { lock (events) events.Add(name); });
        }
        await connection.StartAsync();
        // Passes once three distinct event names have arrived after connecting, with nothing in
        // the test causing a change first.
        await Until(() => { lock (events) return events.Distinct().Count() == 3; });
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task Hangfire_dashboard_and_recurring_jobs()
    {
        // A browser sends no key header.
        Assert.Equal(HttpStatusCode.OK, (await app.CreateClient().GetAsync("/hangfire")).StatusCode);
        var client = await app.SignedInClient();

        // Reads Hangfire's storage directly to list the registered recurring job ids, and requires
        // each of the eleven named below.
        using var connection = JobStorage.Current.GetConnection();
        var ids = connection.GetRecurringJobs().Select(o => o.Id).ToList();
        foreach (var job in new[] { "MaintainAll", "MonitorAll", "PublishAll", "ClearVolatileCache", "Backup", "RemoveOldBackups", "RemoveExpired", "NotifyErrors", "NotifyProposedDownloads", "Update", "ConsolidateUpdate" })
        {
            Assert.Contains(job, ids);
        }

        // Counts the files in the backup folder before triggering, then waits for more .tar.gz
        // files than that count, so an already existing backup can't satisfy the check.
        var backups = Directory.GetFiles(Context.IndexesBackupDirectoryPath).Length;
        (await client.PostAsync("/hangfire/recurring/trigger", new FormUrlEncodedContent(new Dictionary<string, string> { ["jobs[]"] = "Backup" }))).EnsureSuccessStatusCode();
        await Until(() => Directory.GetFiles(Context.IndexesBackupDirectoryPath, "*.tar.gz").Length > backups);
    }

    [Fact]
    public void Index_lists_persist_while_they_change_and_nullable_fields_take_null()
    {
        // Creates 20,000 notes with ids "0" to "19999". A background task removes from the front
        // until one remains, while this thread writes the list again and again.
        var list = new ContextList<Note>();
        list.AddRange(Enumerable.Range(0, 20000).Select(i => new Note { Id = $"{i}" }));
        var path = Path.Combine(DataPath, "Race.json");
        var removing = Task.Run(() => { while (list.Count > 1) list.RemoveAt(0); });
        SpinWait.SpinUntil(() => list.Count < 20000);
        while (!removing.IsCompleted)
        {
            // Whenever it is written, the list holds every record from its first one to the last.
            list.PersisitIfDifferent(path);
            // Each write is parsed back. Removal only takes the head, so a consistent snapshot
            // starting at id n holds ids n to 19999. For n = 150 it must hold 19,850 records.
            var ids = JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateArray().Select(o => int.Parse(o.GetProperty("Id").GetString()!)).ToList();
            Assert.Equal(20000 - ids[0], ids.Count);
        }

        // UpdatePropertyValue with a JSON null must clear a nullable property; Year is set to 2001
        // beforehand so the change is visible.
        var movie = new Movie { Year = 2001 };
        movie.UpdatePropertyValue("Year", JsonDocument.Parse("null").RootElement);
        Assert.Null(movie.Year);
    }

    [Fact]
    public async Task RemoveExpired_drops_dismissed_messages_from_the_saved_index()
    {
        var messages = app.Services.GetRequiredService<MessageService>();
        var context = app.Services.GetRequiredService<Context>();
        messages.Broadcast("expired", MessageTypes.Updates, "old");
        var message = context.Messages.Single(o => o.Title == "expired");
        // Waits until the saved Messages.json holds the id. Otherwise the later check for its
        // absence could pass only because the file was not yet written.
        var path = Path.Combine(Context.IndexesDirectoryPath, "Messages.json");
        await Until(() => File.Exists(path) && File.ReadAllText(path).Contains(message.Id));

        // The state is changed in memory only. RemoveExpired must then drop the dismissed message,
        // and the index file must be rewritten without its id.
        message.State = MessageStates.Dismissed;
        messages.RemoveExpired();
        await Until(() => !File.ReadAllText(path).Contains(message.Id));
    }

    [Fact]
    public async Task The_index_is_loaded_again_with_usable_rsa_keys()
    {
        var client = await app.SignedInClient();
        var context = app.Services.GetRequiredService<Context>();
        var profile = context.Profiles.Single(o => o.Key == UserName);
        // ExportParameters(true) includes the private key parts, so those are part of what Save
        // must write.
        profile.RsaKeys.Add(new RsaKey { Key = "persisted", Parameters = RSA.Create().ExportParameters(true) });
        context.Save();
        var path = Path.Combine(Context.IndexesDirectoryPath, "Profiles.json");
        await Until(() => File.ReadAllText(path).Contains("persisted"));

        // A fresh ContextList loads the file on its own, so the key must survive the JSON round
        // trip instead of being read from memory.
        var reloaded = new ContextList<Profile>();
        reloaded.Load(path);
        var key = reloaded.Single(o => o.Key == UserName).RsaKeys.Single(o => o.Key == "persisted");
        using var rsa = RSA.Create(key.Parameters);
        // OAEP-SHA1 encryption with the rebuilt key needs its public parts, so a non-empty result
        // shows they were restored.
        Assert.NotEmpty(rsa.Encrypt([1, 2, 3], RSAEncryptionPadding.OaepSHA1));
    }
}
