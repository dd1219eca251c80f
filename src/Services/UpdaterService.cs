/*
 * Runs self-update as Hangfire jobs on top of SelfHostedUpdaterServiceBase. It supplies the
 * manifest URI, the current version, the download folder and the install root from configuration,
 * and broadcasts updater notices through MessageService. When the base class asks for a
 * reconfigure and restart, the override branches by operating system. On macOS it does nothing. On
 * Linux it copies files and restarts via systemctl. On any other system it changes the service
 * binPath and then restarts the service.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

using Alessandria.Models.Context.System;

using Cloud.Dralenex.Shared.Web.Services;

using Hangfire;
using Hangfire.Server;

namespace Alessandria.Services;

internal class UpdaterService : SelfHostedUpdaterServiceBase
{
    private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

    private readonly MessageService _messageService;

    /// <summary>
    /// The install root is two directories above the executable's base directory; updates are
    /// downloaded to the Updates folder under the data path.
    /// </summary>
    public UpdaterService(MessageService messageService) :
        base(
            Program.Configuration["UpdaterManifestUri"]!,
            Program.Configuration.GetValue<string>("Version")!,
            Path.Combine(Program.DataPath, "Updates"),
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..")))
    {
        _messageService = messageService;
    }

    /// <summary>
    /// With a zero-second lock timeout, a second concurrent run fails at once instead of waiting,
    /// and a failed run is not retried.
    /// </summary>
    [DisableConcurrentExecution(0)]
    [AutomaticRetry(Attempts = 0)]
    public Task Update(PerformContext performContext)
    {
        return CheckForUpdateAsync();
    }

    [DisableConcurrentExecution(0)]
    [AutomaticRetry(Attempts = 0)]
    public void ConsolidateUpdate(PerformContext performContext)
    {
        base.ConsolidateUpdate();
    }

    protected override Task NotifyAsync(string title, string message, CancellationToken cancellationToken)
    {
        _messageService.Broadcast(title, MessageTypes.Updates, message, null);
        return Task.CompletedTask;
    }

    protected override async Task ReconfigureAndRestartAsync(string unzipPath, string version, CancellationToken cancellationToken)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            await ReconfigureAndRestartLinuxAsync(unzipPath, cancellationToken);
            return;
        }

        // sc.exe requires the space after binPath=. The new path points into the unzipped release
        // and keeps the current port and variant arguments, and the command runs elevated through
        // runas.
        _log.Info($@"Reconfiguring service to use '{unzipPath}\server\alessandria.exe'.");
        var args = $" /c sc.exe config AlessandriaX{Program.StartOptions.Variant} binPath= \"{unzipPath}\\server\\alessandria.exe -p {Program.StartOptions.Port} -v {Program.StartOptions.Variant}\" ";
        var scProcess = Process.Start(new ProcessStartInfo
        {
            FileName = "cmd",
            Arguments = args,
            UseShellExecute = true,
            Verb = "runas",
        });

        using (scProcess!)
        {
            await scProcess.WaitForExitAsync(cancellationToken);
            // A non-zero exit leaves the service pointing at the old binary, so no restart is
            // attempted.
            if (scProcess.ExitCode != 0)
            {
                _log.Error($"Failed to reconfigure the service (sc.exe exited with code {scProcess.ExitCode}).");
                return;
            }
            _log.Info($@"Reconfigured service to use '{unzipPath}\server\alessandria.exe'.");
            _log.Info($@"Restarting.");
            // The restart is started without waiting for it to finish; disposing the Process
            // handle does not stop it.
            using var restartProcess = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = $"/c Restart-Service AlessandriaX{Program.StartOptions.Variant}",
                UseShellExecute = true,
                CreateNoWindow = true,
                Verb = "runas",
            });
        }
    }

    /// <summary>
    /// Overwrites the running install in place: release server files go over the base directory and
    /// web files over ../web/browser, then sudo restarts the alessandria-api unit. Files that are
    /// not in the release stay in place.
    /// </summary>
    private async Task ReconfigureAndRestartLinuxAsync(string unzipPath, CancellationToken cancellationToken)
    {
        var appBaseDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        var webDirectory = Path.GetFullPath(Path.Combine(appBaseDirectory, "..", "web", "browser"));

        _log.Info($@"Copying '{unzipPath}/server' over '{appBaseDirectory}'.");
        CopyDirectoryContents(Path.Combine(unzipPath, "server"), appBaseDirectory);

        _log.Info($@"Copying '{unzipPath}/web' over '{webDirectory}'.");
        CopyDirectoryContents(Path.Combine(unzipPath, "web"), webDirectory);

        _log.Info("Restarting 'alessandria-api' via systemctl.");
        var restartProcess = Process.Start(new ProcessStartInfo
        {
            FileName = "sudo",
            Arguments = "/usr/bin/systemctl restart alessandria-api",
            UseShellExecute = false,
            CreateNoWindow = true,
        });

        using (restartProcess!)
        {
            await restartProcess.WaitForExitAsync(cancellationToken);
            if (restartProcess.ExitCode != 0)
            {
                _log.Error($"Failed to restart 'alessandria-api' (sudo systemctl exited with code {restartProcess.ExitCode}).");
            }
        }
    }

    /// <summary>
    /// Copies every file in the source tree, recreating subfolders and overwriting existing files.
    /// A missing source directory makes Directory.GetFiles throw, and an empty one only creates the
    /// destination.
    /// </summary>
    private static void CopyDirectoryContents(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);

        foreach (var sourceFilePath in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, sourceFilePath);
            var destinationFilePath = Path.Combine(destinationDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath)!);
            File.Copy(sourceFilePath, destinationFilePath, overwrite: true);
        }
    }
}
