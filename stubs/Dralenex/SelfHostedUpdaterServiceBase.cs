// Stand-in for the maker's shared web library (Cloud.Dralenex.Shared, not served by any registry): only the members this project calls.
//
// The manifest is a JSON file reached by http(s) or as a local path / file: URI:
//   { "version": "1.2.3", "url": "alessandria-1.2.3.zip" }
// "url" points at the update zip and may be relative to the manifest location.
using System.IO.Compression;
using System.Text.Json;

namespace Cloud.Dralenex.Shared.Web.Services;

/// <summary>
/// Checks a manifest for a newer version, downloads and unpacks it under updatesFolder/version,
/// then lets the derived class notify and switch to it.
/// </summary>
public abstract class SelfHostedUpdaterServiceBase
{
    private static readonly HttpClient _httpClient = new();

    private readonly string _manifestUri;
    private readonly string _currentVersion;
    private readonly string _updatesFolder;
    private readonly string _installRoot;

    protected SelfHostedUpdaterServiceBase(string manifestUri, string currentVersion, string updatesFolder, string installRoot)
    {
        _manifestUri = manifestUri;
        _currentVersion = currentVersion;
        _updatesFolder = updatesFolder;
        _installRoot = installRoot;
    }

    public async Task CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var manifestLocation = ToUri(_manifestUri);
        Manifest manifest;
        using (var manifestStream = await OpenAsync(manifestLocation, cancellationToken))
        {
            manifest = await JsonSerializer.DeserializeAsync<Manifest>(manifestStream, JsonSerializerOptions.Web, cancellationToken)
                ?? throw new InvalidDataException($"Empty update manifest at '{_manifestUri}'.");
        }
        if (string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.Url))
        {
            throw new InvalidDataException($"The update manifest at '{_manifestUri}' needs both 'version' and 'url'.");
        }

        if (ParseVersion(manifest.Version) <= ParseVersion(_currentVersion))
        {
            return;
        }

        Directory.CreateDirectory(_updatesFolder);
        var zipPath = Path.Combine(_updatesFolder, manifest.Version + ".zip");
        var unzipPath = Path.Combine(_updatesFolder, manifest.Version);

        using (var zipStream = await OpenAsync(new Uri(manifestLocation, manifest.Url), cancellationToken))
        using (var fileStream = File.Create(zipPath))
        {
            await zipStream.CopyToAsync(fileStream, cancellationToken);
        }

        // A folder left by an earlier, interrupted attempt is replaced.
        if (Directory.Exists(unzipPath))
        {
            Directory.Delete(unzipPath, true);
        }
        ZipFile.ExtractToDirectory(zipPath, unzipPath);
        File.Delete(zipPath);

        await NotifyAsync("Update", $"Version {manifest.Version} downloaded, installing and restarting.", cancellationToken);
        await ReconfigureAndRestartAsync(unzipPath, manifest.Version, cancellationToken);
    }

    /// <summary>
    /// Once running on the new version, removes unpacked updates (and leftover zips) that are not
    /// newer than the running version, but never the folder the running binaries live in.
    /// </summary>
    public void ConsolidateUpdate()
    {
        if (!Directory.Exists(_updatesFolder))
        {
            return;
        }

        var current = ParseVersion(_currentVersion);
        // The running install is the first folder below the install root on the way to the binaries.
        var relative = Path.GetRelativePath(_installRoot, AppContext.BaseDirectory);
        var runningFolder = Path.GetFullPath(Path.Combine(_installRoot, relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0]));

        foreach (var folder in Directory.GetDirectories(_updatesFolder))
        {
            if (TryParseVersion(Path.GetFileName(folder), out var version) && version <= current
                && !string.Equals(Path.GetFullPath(folder), runningFolder, StringComparison.OrdinalIgnoreCase))
            {
                Directory.Delete(folder, true);
            }
        }
        foreach (var zip in Directory.GetFiles(_updatesFolder, "*.zip"))
        {
            if (TryParseVersion(Path.GetFileNameWithoutExtension(zip), out var version) && version <= current)
            {
                File.Delete(zip);
            }
        }
    }

    protected virtual Task NotifyAsync(string title, string message, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>Switches the installation to the update unpacked at unzipPath and restarts.</summary>
    protected abstract Task ReconfigureAndRestartAsync(string unzipPath, string version, CancellationToken cancellationToken);

    private static Uri ToUri(string location)
    {
        return Uri.TryCreate(location, UriKind.Absolute, out var uri) ? uri : new Uri(Path.GetFullPath(location));
    }

    private static async Task<Stream> OpenAsync(Uri uri, CancellationToken cancellationToken)
    {
        if (uri.IsFile)
        {
            return File.OpenRead(uri.LocalPath);
        }
        var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync(cancellationToken);
    }

    private static Version ParseVersion(string value)
    {
        return TryParseVersion(value, out var version) ? version : throw new FormatException($"'{value}' is not a version.");
    }

    /// <summary>
    /// Reads "1.2.3", ignoring any "-suffix" or "+build" part. Missing parts count as 0, so "1.2"
    /// equals "1.2.0".
    /// </summary>
    private static bool TryParseVersion(string value, out Version version)
    {
        var end = value.IndexOfAny(['-', '+']);
        if (Version.TryParse(end < 0 ? value.Trim() : value[..end].Trim(), out var parsed))
        {
            version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
            return true;
        }
        version = new Version();
        return false;
    }

    private sealed class Manifest
    {
        public string? Version { get; set; }
        public string? Url { get; set; }
    }
}
