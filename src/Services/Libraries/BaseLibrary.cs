/*
 * Provides the shared base for media libraries. It reads each library's paths from configuration
 * by reflection on the concrete class name, runs a fixed maintenance pipeline whose steps
 * subclasses implement, and publishes library files to devices over FTP or by file copy. Maintain
 * creates folders, then calls CleanupPublishing, PreMaintenance, Scan, PostMaintenance and
 * RemoveDuplicates in that order, moving a Hangfire console progress bar forward. Scan wraps each
 * subclass step in its own try/catch, so a failing step is broadcast and logged while the
 * remaining steps still run. Publish gets the files for each device from GetDevicesToSync and
 * picks the transfer by the device's push method.
 */
using Alessandria.Helpers;
using Alessandria.Models.Configuration;
using Alessandria.Models.Context;
using Context = Alessandria.Models.Context.Context;
using Alessandria.Models.Context.Profiles;
using FluentFTP;
using Hangfire.Console.Progress;
using Hangfire.Server;
using Humanizer;
using NLog;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Hangfire.Console;

namespace Alessandria.Services.Libraries {
    /// <summary>
    /// The concrete class name does real work: it is the prefix of the PathsConfig properties read
    /// in the constructor, the cache subfolder name, and the remote or target subfolder name used
    /// when publishing.
    /// </summary>
    public abstract class BaseLibrary {
        protected Logger _log;
        protected string _libraryName;
        protected string _blackHoleFolderPath;
        protected ConfigurationService _configurationService;
        protected Context _context;
        protected MessageService _messageService;

        protected bool _alreadySearchingSubtitles;

        /// <summary>
        /// Paths are found by property name on PathsConfig, so a class named X reads XFolderPaths
        /// and XBlackHoleFolderPath. When a property does not exist, LibraryFolderPaths keeps its
        /// empty list and the black hole path stays null, which EnsureBlackHoleFolder and Scan both
        /// treat as having no black hole.
        /// </summary>
        public BaseLibrary(ConfigurationService configurationService, Context context, MessageService messageService) {
            _libraryName = GetType().Name;
            _log = LogManager.GetLogger(GetType().FullName);
            _configurationService = configurationService;
            _context = context;
            _messageService = messageService;

            // The value is cast to List<string>, so a matching property of any other type throws
            // here, during construction.
            PropertyInfo libraryFolderPathsProperty = typeof(PathsConfig).GetProperty($"{_libraryName}FolderPaths");
            if (libraryFolderPathsProperty != null) {
                LibraryFolderPaths = (List<string>)libraryFolderPathsProperty.GetValue(_configurationService.Configuration.Paths);
            }

            PropertyInfo blackHoleFolderPathProperty = typeof(PathsConfig).GetProperty($"{_libraryName}BlackHoleFolderPath");
            if (blackHoleFolderPathProperty != null) {
                _blackHoleFolderPath = (string)blackHoleFolderPathProperty.GetValue(_configurationService.Configuration.Paths);
            }

            // Each library caches under its own subfolder of the shared cache folder, for example
            // CacheFolderPath/Movies for a class named Movies.
            CacheRootFolderPath = Path.Combine(_configurationService.Configuration.Paths.CacheFolderPath, _libraryName);
        }

        #region Maintenance
        /// <summary>
        /// The abstract steps below are driven by Scan. Scan catches, broadcasts and logs each
        /// step's exceptions separately, so an override may throw without stopping the steps that
        /// follow it.
        /// </summary>
        protected abstract void RemoveMissing();

        internal abstract void SearchMoved();

        /// <summary>
        /// Scan calls this once for each configured library folder, and each call has its own
        /// try/catch.
        /// </summary>
        internal abstract void SearchNew(string libraryFolderPath);

        protected abstract void ReorgFiles();

        protected abstract void ReorgFiles(string id);

        /// <summary>
        /// Scan blocks on this task with GetAwaiter().GetResult(), so an override's exception
        /// reaches Scan's catch as itself and not wrapped in an AggregateException.
        /// </summary>
        public abstract Task Inspect(bool forceMetadataInspection = false, bool forceContentInspection = false);

        public abstract Task Inspect(string id, bool forceMetadataInspection = false, bool forceContentInspection = false);

        /// <summary>
        /// Maintain calls this before PreMaintenance and before any scanning.
        /// </summary>
        public abstract void CleanupPublishing();
        #endregion

        #region Maintain
        /// <summary>
        /// Creates the folder only when it is missing. Directory.CreateDirectory also creates any
        /// missing parent folders.
        /// </summary>
        protected void EnsureCacheRootFolder() {
            _log.Info("Ensuring cache root folder");

            if (!FileHelpers.DirectoryExists(CacheRootFolderPath)) {
                _log.Info("Cache root folder does not exist, creating");

                Directory.CreateDirectory(CacheRootFolderPath);
            }
            _log.Info("Done ensuring cache root folder");
        }

        /// <summary>
        /// The black hole folder is used only when it is set and lies outside every library folder.
        /// This keeps Scan from importing out of a folder that the library scans itself.
        /// </summary>
        protected void EnsureBlackHoleFolder() {
            if (string.IsNullOrEmpty(_blackHoleFolderPath)) {
                return;
            }

            if (InCurrentLibraries(_blackHoleFolderPath)) {
                _log.Info("Blackhole folder is inside current libraries, can't use it");
                return;
            }

            _log.Info("Ensuring blackhole folder");

            if (!FileHelpers.DirectoryExists(_blackHoleFolderPath)) {
                _log.Info("Blackhole folder does not exist, creating");

                Directory.CreateDirectory(_blackHoleFolderPath);
            }
            _log.Info("Done ensuring blackhole folder");
        }

        internal string CacheRootFolderPath { get; set; }

        /// <summary>
        /// Starts as an empty list, so the loops over it do nothing when configuration has no
        /// matching property.
        /// </summary>
        internal List<string> LibraryFolderPaths { get; set; } = new();

        /// <summary>
        /// Creates any configured library folder that is missing, so the SearchNew calls made later
        /// have an existing folder to walk.
        /// </summary>
        private void EnsureLibraryFolderPaths() {
            foreach (string libraryFolder in LibraryFolderPaths) {
                if (!FileHelpers.DirectoryExists(libraryFolder)) {
                    _log.Info("Library folder does not exists, creating it");
                    Directory.CreateDirectory(libraryFolder);
                }
            }
        }

        /// <summary>
        /// Runs the steps in a fixed order: folders are created first, stale publishing targets are
        /// pruned, and the hooks run around Scan. An exception from any step stops the remaining
        /// steps, but it is broadcast and logged and is not rethrown, so the job itself ends
        /// normally.
        /// </summary>
        public void Maintain(PerformContext performContext, bool forceDeepScan = false) {
            _log.Info("Maintenance started");
            // The bar starts at 0 and moves through fixed checkpoints: 5, 10, 15, 60, 80, 90 and
            // then 100. Scan sets values between 20 and 56 while it runs.
            var progressBar = performContext.WriteProgressBar(_libraryName, 0);
            try {
                _log.Info("Maintenance is ensuring folders");
                EnsureCacheRootFolder();

                EnsureLibraryFolderPaths();

                EnsureBlackHoleFolder();
                progressBar.SetValue(5);
                _log.Info("Maintenance just ensured folders");

                _log.Info("Maintenance is preforming CleanupPublishing");
                CleanupPublishing();
                progressBar.SetValue(10);
                _log.Info("Maintenance just performed CleanupPublishing");

                _log.Info("Maintenance is preforming PreMaintenance");
                PreMaintenance();
                progressBar.SetValue(15);
                _log.Info("Maintenance just performed PreMaintenance");

                _log.Info("Maintenance is preforming Scan");
                // forceDeepScan fills Scan's forceMetadataInspection parameter by position.
                // Content inspection therefore stays at its default of false on every run started
                // from here.
                Scan(progressBar, forceDeepScan);
                progressBar.SetValue(60);
                _log.Info("Maintenance just performed Scan");

                _log.Info("Maintenance is preforming PostMaintenance");
                PostMaintenance();
                progressBar.SetValue(80);
                _log.Info("Maintenance just performed PostMaintenance");

                _log.Info("Maintenance is preforming RemoveDuplicates");
                RemoveDuplicates();
                progressBar.SetValue(90);
                _log.Info("Maintenance just performed RemoveDuplicates");
            } catch (Exception ex) {
                _messageService.Broadcast(ex);

                _log.Error(ex);
            }
            // This is set outside the try, so the bar reaches 100 even when a step failed.
            progressBar.SetValue(100);
            _log.Info("Maintenance is going to sleep");
        }

        /// <summary>
        /// Empty hook. Runs after CleanupPublishing and before Scan.
        /// </summary>
        protected virtual void PreMaintenance() {
        }

        /// <summary>
        /// Scan runs these steps in order: black hole import, SearchMoved, SearchNew for each
        /// library folder, RemoveMissing, Inspect and ReorgFiles. A failure in one step is reported
        /// and the next step still runs. The progress values only go up in fixed steps and do not
        /// depend on how much work each step did.
        /// </summary>
        protected void Scan(IProgressBar progressBar, bool forceMetadataInspection = false, bool forceContentInspection = false) {
            // Directory.Exists returns false for a null or empty path, so a library with no black
            // hole configured skips the import.
            if (Directory.Exists(_blackHoleFolderPath) && !InCurrentLibraries(_blackHoleFolderPath)) {
                try {
                    ImportBlackHole();
                    progressBar.SetValue(20);
                } catch (Exception ex) {
                    _messageService.Broadcast(ex);

                    _log.Error(ex);
                }
            }

            try {
                SearchMoved();
                progressBar.SetValue(25);
            } catch (Exception ex) {
                _messageService.Broadcast(ex);

                _log.Error(ex);
            }

            // The bar is set to 30 after every folder, so its value does not grow with the number
            // of folders.
            foreach (string libraryFolderPath in LibraryFolderPaths) {
                try {
                    SearchNew(libraryFolderPath);
                    progressBar.SetValue(30);
                } catch (Exception ex) {
                    _messageService.Broadcast(ex);

                    _log.Error(ex);
                }
            }

            try {
                RemoveMissing();
                progressBar.SetValue(35);
            } catch (Exception ex) {
                _messageService.Broadcast(ex);

                _log.Error(ex);
            }

            try {
                // GetResult rethrows the task's original exception, so the catch logs the real
                // error type and message.
                Inspect(forceMetadataInspection, forceContentInspection).GetAwaiter().GetResult();
                progressBar.SetValue(50);
            } catch (Exception ex) {
                _messageService.Broadcast(ex);

                _log.Error(ex);
            }

            try {
                ReorgFiles();
                progressBar.SetValue(55);
            } catch (Exception ex) {
                _messageService.Broadcast(ex);

                _log.Error(ex);
            }

            try {
                progressBar.SetValue(56);
            } catch (Exception ex) {
                _messageService.Broadcast(ex);

                _log.Error(ex);
            }
        }

        /// <summary>
        /// Empty hook. Scan calls it only when the black hole folder exists and lies outside the
        /// library folders.
        /// </summary>
        protected virtual void ImportBlackHole() {
        }

        /// <summary>
        /// Empty hook. Maintain calls it after Scan.
        /// </summary>
        protected virtual void PostMaintenance() {
        }

        /// <summary>
        /// Empty hook. Maintain calls it last, after PostMaintenance.
        /// </summary>
        protected virtual void RemoveDuplicates() {
        }

        internal virtual void ClearVolatileCache() {

        }

        #endregion

        #region Monitor
        /// <summary>
        /// The two hooks run one after the other. An exception from SearchProposedDownloads
        /// propagates to the caller, and DownloadDirectDownloads is then not run.
        /// </summary>
        public async Task Monitor() {
            await SearchProposedDownloads();

            await DownloadDirectDownloads();
        }

        protected virtual Task SearchProposedDownloads() {
            return Task.CompletedTask;
        }

        protected virtual Task DownloadDirectDownloads() {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing by default.
        /// </summary>
        public virtual void AddDirectDownload(string downloadUrl, string imageUrl, string title) {

        }
        #endregion

        #region Publishing
        /// <summary>
        /// Devices are processed one at a time. An exception from one device is broadcast and
        /// logged, including the AggregateException the publish helpers throw, and the next device
        /// is still processed. Push methods are matched exactly and with case, and any value other
        /// than "FTP" or "FILECOPY" is skipped without a log entry.
        /// </summary>
        public void Publish(PerformContext performContext) {
            _log.Info("Publishing");

            Dictionary<Device, List<string>> allFilesToSync = GetDevicesToSync();
            // The file count is the total across all devices, so a file sent to two devices is
            // counted twice.
            _log.Info($"Got {allFilesToSync.Count} devices, {allFilesToSync.Sum(o => o.Value.Count)} files.");

            foreach (Device device in allFilesToSync.Keys) {
                _log.Info($"Working on {device.Name} ({device.PushMethod}).");

                try {
                    switch (device.PushMethod) {
                        case "FTP":
                            PublishToFTP(performContext, device, allFilesToSync[device]);
                            break;
                        case "FILECOPY":
                            PublishToFileCopy(device, allFilesToSync[device]);
                            break;
                    }
                } catch (Exception ex) {
                    _messageService.Broadcast(ex);

                    _log.Error(ex);
                }
            }
            _log.Info("Done publishing");
        }

        /// <summary>
        /// Walks the listing depth-first and collects file paths. Subdirectory paths are passed on
        /// with their leading slash removed. Items that are neither files nor directories, such as
        /// links, are skipped.
        /// </summary>
        private static List<string> ListFTPContent(FtpClient ftpClient, string remotePath) {
            List<string> remotePaths = new();

            foreach (FtpListItem item in ftpClient.GetListing(remotePath)) {
                switch (item.Type) {
                    case FtpObjectType.File:
                        remotePaths.Add(item.FullName);
                        break;
                    case FtpObjectType.Directory:
                        remotePaths.AddRange(ListFTPContent(ftpClient, item.FullName.TrimStart('/')));
                        break;
                    default:
                        continue;
                }
            }

            return remotePaths;
        }

        /// <summary>
        /// Mirrors the given files into Alessandria/&lt;library name&gt; on the device. It first
        /// deletes remote entries that match no local file, then uploads the missing files until
        /// the disk quota would be reached. Errors from single deletes and uploads are collected
        /// and thrown together at the end as an AggregateException, so one bad file does not stop
        /// the others. A connection failure is rethrown at once.
        /// </summary>
        private void PublishToFTP(PerformContext performContext, Device device, List<string> filesToSync) {
            _log.Info("Starting FTP publish.");
            performContext.WriteLine($"Publishing to '{device.Name}'.");

            if (filesToSync.Count == 0) {
                _log.Info("No file to sync, returning.");
                return;
            }

            List<Exception> exceptions = new List<Exception>();

            using (FtpClient ftpClient = new FtpClient()) {
                // Only the host and port are taken from the URL. Credentials come from
                // PushSettings, not from the URL.
                ftpClient.Host = new Uri(device.PushSettings.FtpUrl).Host;
                ftpClient.Port = new Uri(device.PushSettings.FtpUrl).Port;

                // Credentials are set only when both the user and the password are non-empty.
                // Otherwise none are set here.
                if (!string.IsNullOrEmpty(device.PushSettings.FtpUser) && !string.IsNullOrEmpty(device.PushSettings.FtpPassword)) {
                    ftpClient.Credentials = new NetworkCredential(device.PushSettings.FtpUser, device.PushSettings.FtpPassword);
                }

                performContext.WriteLine($"Connecting to '{device.PushSettings.FtpUrl}'.");
                try {
                    ftpClient.Connect();
                } catch (Exception ex) {
                    _log.Error(ex);

                    performContext.WriteLine($"Error connecting to '{device.PushSettings.FtpUrl}': {ex.Message}.");
                    throw;
                }

                performContext.WriteLine($"Connected to '{device.PushSettings.FtpUrl}'.");

                // The folders are created one level at a time: first the top folder, then the
                // library subfolder under it.
                if (!ftpClient.DirectoryExists("Alessandria")) {
                    ftpClient.CreateDirectory("Alessandria");
                }

                string syncPath = $"Alessandria/{_libraryName}";
                if (!ftpClient.DirectoryExists(syncPath)) {
                    ftpClient.CreateDirectory(syncPath);
                }

                // The map is keyed by local path, so a duplicate entry in filesToSync makes
                // ToDictionary throw. Size is read from disk here, so a local file that is missing
                // throws before anything changes on the device. Example with root /media/Movies:
                // when flattening, /media/Movies/A/b.mkv maps to Alessandria/Movies/b.mkv. Without
                // flattening, it maps to Alessandria/Movies/A/b.mkv, with separators changed to
                // '/'.
                Dictionary<string, SyncFile> localFiles = filesToSync.ToDictionary(
                    o => o,
                    o => {
                            return new SyncFile() {
                                RemotePath = $"{syncPath}/{(device.FlattenDirectoryStructure ? Path.GetFileName(o) : GenerateRelativePath(o).Replace(Path.DirectorySeparatorChar, '/'))}",
                                LocalPath = o,
                                Size = new FileInfo(o).Length,
                            };
                        }
                );

                // First pass: a first-level remote directory is deleted as a whole when no local
                // RemotePath starts with its path. This replaces many single-file deletes. An
                // error here is recorded and the per-file pass below still runs.
                try {
                    _log.Info("Trying brutal approach to remove unpublished files. This should always work for empty first level dirs.");
                    FtpListItem[] existingFiles = ftpClient.GetListing(syncPath);
                    foreach (string firstLevelDirectory in existingFiles.Where(o => o.Type == FtpObjectType.Directory).Select(o => o.FullName.TrimStart('/'))) {
                        if (!localFiles.Values.Any(o => o.RemotePath.StartsWith(firstLevelDirectory))) {
                            performContext.WriteLine($"Deleting '{firstLevelDirectory}'.");
                            ftpClient.DeleteDirectory(firstLevelDirectory, FtpListOption.AllFiles);
                        }
                    }
                } catch (Exception ex) {
                    exceptions.Add(ex);
                    _log.Error(ex);
                }

                // The directory is listed again after the deletes. Slashes are trimmed from both
                // ends of each path, so the paths compare equal to the RemotePath values built
                // above, which have no leading slash.
                FtpListItem[] existingFilesRecursive = ftpClient.GetListing(syncPath, FtpListOption.Recursive);
                List<SyncFile> remoteFiles = existingFilesRecursive.Where(o => o.Type == FtpObjectType.File).Select(o => new SyncFile {
                    RemotePath = o.FullName.Trim('/'),
                    Size = o.Size
                }).ToList();

                _log.Info("Removing unpublished files.");
                // A remote file is removed unless some local file has the same path and the same
                // size. A file whose size changed is therefore deleted here and uploaded again
                // below.
                foreach (SyncFile remoteFile in remoteFiles) {
                    if (!localFiles.Values.Any(o => o.RemotePath == remoteFile.RemotePath && o.Size == remoteFile.Size)) {
                        _log.Info($"Removing {remoteFile.RemotePath}.");
                        performContext.WriteLine($"Deleting '{remoteFile.RemotePath}'.");

                        try {
                            ftpClient.DeleteFile(remoteFile.RemotePath);
                        } catch (Exception ex) {
                            exceptions.Add(ex);
                            _log.Error(ex);
                        }
                    }
                }

                // Used space is summed over the whole top folder, so files that other libraries
                // published to the same device count toward this device's quota.
                FtpListItem[] existingFilesRecursiveRecheck = ftpClient.GetListing("Alessandria", FtpListOption.Recursive);
                long usedDiskSpace = existingFilesRecursiveRecheck.Where(o => o.Type == FtpObjectType.File).Sum(o => o.Size);

                _log.Info($"Used disk space {ByteSize.FromBytes(usedDiskSpace).Gigabytes:0.0}GB of {device.DiskQuotaInGB}GB.");


                _log.Info("Adding new files.");
                // The bar counts every local file, including files skipped as already present, so
                // it reaches 100 only when the loop finishes without hitting the quota.
                IProgressBar progressBar = performContext.WriteProgressBar(_libraryName, 0);
                double filesToSyncCount = Convert.ToDouble(localFiles.Count);
                double currentFileIndex = 0;

                foreach (SyncFile fileToSync in localFiles.Values) {
                    if (!remoteFiles.Any(o => o.RemotePath == fileToSync.RemotePath && o.Size == fileToSync.Size)) {
                        // Example: with 9.5 GB used, a 0.6 GB file brings the total to 10.1 GB.
                        // That reaches a 10 GB quota, so this file and every later file are
                        // skipped, smaller ones included.
                        if (ByteSize.FromBytes(usedDiskSpace + fileToSync.Size).Gigabytes >= device.DiskQuotaInGB) {
                            _log.Info($"Hit disk quota of {device.DiskQuotaInGB}GB, aborting process.");
                            break;
                        }

                        _log.Info($"Adding {fileToSync.RemotePath}.");

                        // Up to 5 retries spaced 20 seconds apart. That is at most 6 attempts and
                        // 100 seconds of waiting per file. After the last failure the exception is
                        // recorded and the loop goes on to the next file.
                        RetryPolicy retryPolicy = Policy.Handle<Exception>().WaitAndRetry(5, retry => TimeSpan.FromSeconds(20));

                        try {
                            retryPolicy.Execute(() => {
                                _log.Info($"Uploading file {currentFileIndex + 1} of {filesToSyncCount}: '{fileToSync.LocalPath}' to '{fileToSync.RemotePath}'.");
                                performContext.WriteLine($"Uploading file {currentFileIndex + 1} of {filesToSyncCount}: '{fileToSync.LocalPath}' to '{fileToSync.RemotePath}'.");
                                // Skip leaves an existing remote file untouched. The true argument
                                // creates missing remote directories. The verify flags retry the
                                // transfer, delete a bad upload and then throw, and that exception
                                // triggers the Polly retry.
                                ftpClient.UploadFile(fileToSync.LocalPath, fileToSync.RemotePath, FtpRemoteExists.Skip, true, FtpVerify.Retry | FtpVerify.Delete | FtpVerify.Throw);

                                // The size is added only after an upload succeeds, so the next
                                // file's quota check includes it.
                                usedDiskSpace += fileToSync.Size;
                            });
                        } catch (Exception ex) {
                            exceptions.Add(ex);
                            _log.Error(ex);
                        }
                    }

                    currentFileIndex++;
                    progressBar.SetValue(currentFileIndex / filesToSyncCount * 100);
                }
                // The stored value is rounded to whole gigabytes. Convert.ToInt32 rounds halves to
                // the nearest even number, so 2.5 GB is stored as 2.
                device.UsedSpaceInGB = Convert.ToInt32(ByteSize.FromBytes(usedDiskSpace).Gigabytes);

                _log.Info($"Used {ByteSize.FromBytes(usedDiskSpace).Gigabytes:0.0}GB out of {device.DiskQuotaInGB}GB in device {device.Name}.");
                performContext.WriteLine($"Used {ByteSize.FromBytes(usedDiskSpace).Gigabytes:0.0}GB out of {device.DiskQuotaInGB}GB in device {device.Name}.");
            }

            // Thrown after the client has been disposed. Publish catches it for this device and
            // moves on to the next one.
            if (exceptions.Count > 0) {
                throw new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// Mirrors the files into &lt;FolderPath&gt;/&lt;library name&gt; on a file system path,
        /// converting audio to MP3 and video to MP4 with ffmpeg when the device asks for it. Unlike
        /// the FTP path, files are matched by path alone and without case, so a file whose content
        /// changed under the same name is neither removed nor copied again.
        /// </summary>
        private void PublishToFileCopy(Device device, List<string> filesToSync) {
            _log.Info("Starting FILECOPY publish.");

            if (filesToSync.Count == 0) {
                _log.Info("No file to sync, returning.");
                return;
            }

            List<Exception> exceptions = new List<Exception>();

            Dictionary<string, SyncFile> localFiles = filesToSync.ToDictionary(
                o => o,
                o => {
                        // Example: FolderPath /dev, library Music and root /media/Music turn
                        // /media/Music/A/s.flac into /dev/Music/A/s.flac. With audio conversion
                        // on, this becomes /dev/Music/A/s.mp3.
                        SyncFile syncFile = new SyncFile() {
                            RemotePath = $"{Path.Combine(device.PushSettings.FolderPath, _libraryName)}{Path.DirectorySeparatorChar}{(device.FlattenDirectoryStructure ? Path.GetFileName(o) : GenerateRelativePath(o))}",
                            LocalPath = o,
                            Size = new FileInfo(o).Length,
                        };

                        // The target name gets the new extension, so the remote comparisons below
                        // look for the converted output and not for the source name.
                        if (IsAudio(o) && device.ConvertAudioToMp3 && Path.GetExtension(o) != ".mp3") {
                            syncFile.RemotePath = Path.ChangeExtension(syncFile.RemotePath, "mp3");
                            syncFile.ConvertToMp3 = true;
                        }

                        if (IsVideo(o) && device.ConvertVideoToMp4 && Path.GetExtension(o) != ".mp4") {
                            syncFile.RemotePath = Path.ChangeExtension(syncFile.RemotePath, "mp4");
                            syncFile.ConvertToMp4 = true;
                        }

                        return syncFile;
                    }
            );

            if (!Directory.Exists(Path.Combine(device.PushSettings.FolderPath, _libraryName))) {
                Directory.CreateDirectory(Path.Combine(device.PushSettings.FolderPath, _libraryName));
            }
            // Remote entries hold only a path and their Size stays 0, so both passes below compare
            // names only.
            List<SyncFile> remoteFiles = Directory.GetFiles(Path.Combine(device.PushSettings.FolderPath, _libraryName), "*.*", SearchOption.AllDirectories)
                .Select(o => new SyncFile() { RemotePath = o }).ToList();

            _log.Info("Removing unpublished files.");
            foreach (SyncFile remoteFile in remoteFiles) {
                // Deletes every file under the library folder that no expected target path
                // matches, including converted outputs whose source is gone.
                if (!localFiles.Values.Any(o => o.RemotePath.Equals(remoteFile.RemotePath, StringComparison.CurrentCultureIgnoreCase))) {
                    _log.Info($"Removing {remoteFile.RemotePath}.");

                    try {
                        File.Delete(remoteFile.RemotePath);
                    } catch (Exception ex) {
                        exceptions.Add(ex);
                        _log.Error(ex);
                    }
                }
            }

            // Used space here covers only this library's folder and is measured after the deletes.
            long usedDiskSpace = Directory.GetFiles(Path.Combine(device.PushSettings.FolderPath, _libraryName), "*.*", SearchOption.AllDirectories)
                        .Sum(o => {
                            FileInfo fileInfo = new FileInfo(o);
                            return fileInfo.Length;
                        });
            _log.Info($"Used disk space {ByteSize.FromBytes(usedDiskSpace).Gigabytes:0.0}GB of {device.DiskQuotaInGB}GB.");


            _log.Info("Adding new files.");
            foreach (SyncFile fileToSync in localFiles.Values) {
                if (!remoteFiles.Any(o => o.RemotePath.Equals(fileToSync.RemotePath, StringComparison.CurrentCultureIgnoreCase))) {
                    // Same rule as the FTP quota check: the first file that would reach the quota
                    // ends the whole loop.
                    if (ByteSize.FromBytes(usedDiskSpace + fileToSync.Size).Gigabytes >= device.DiskQuotaInGB) {
                        _log.Info($"Hit disk quota of {device.DiskQuotaInGB}GB, aborting process.");
                        break;
                    }

                    _log.Info($"Adding {fileToSync.RemotePath}.");

                    // Up to 3 retries spaced 2 seconds apart for each file.
                    RetryPolicy retryPolicy = Policy.Handle<Exception>().WaitAndRetry(3, retry => TimeSpan.FromSeconds(2));

                    try {
                        retryPolicy.Execute(() => {
                            // The target subfolder may not exist yet when the structure is not
                            // flattened, for a copy as for a conversion.
                            Directory.CreateDirectory(Path.GetDirectoryName(fileToSync.RemotePath));
                            if (!fileToSync.Convert) {
                                // With overwrite on, a retry after a partial copy does not fail on
                                // the file left behind.
                                File.Copy(fileToSync.LocalPath, fileToSync.RemotePath, overwrite: true);
                            } else {
                                // Encodes with the LAME MP3 encoder at variable-bitrate quality 2.
                                if (fileToSync.ConvertToMp3) {
                                    ExternalProgramsHelper externalProgramsHelper = new ExternalProgramsHelper {
                                        ProgramName = "ffmpeg.exe",
                                        Arguments = $" -i \"{fileToSync.LocalPath}\" -codec:a libmp3lame -qscale:a 2 \"{fileToSync.RemotePath}\" ",
                                        EnableStdInWrite = false
                                    };
                                    externalProgramsHelper.Execute();
                                }

                                // Encodes AAC audio and Intel Quick Sync H.264 video. The fragment
                                // flags let ffmpeg write the MP4 without seeking back to place its
                                // index.
                                if (fileToSync.ConvertToMp4) {
                                    ExternalProgramsHelper externalProgramsHelper = new ExternalProgramsHelper {
                                        ProgramName = "ffmpeg.exe",
                                        Arguments = $" -i \"{fileToSync.LocalPath}\" -f mp4 -acodec aac -vcodec h264_qsv -movflags frag_keyframe+empty_moov \"{fileToSync.RemotePath}\" ",
                                        EnableStdInWrite = false
                                    };
                                    externalProgramsHelper.Execute();
                                }
                            }

                            // Counts the size of the file actually written, which after a
                            // conversion can differ from the source Size used in the quota check.
                            // If ffmpeg produced no output file, reading Length throws
                            // FileNotFoundException, and Polly retries the attempt.
                            usedDiskSpace += new FileInfo(fileToSync.RemotePath).Length;
                        });


                    } catch (Exception ex) {
                        exceptions.Add(ex);
                        _log.Error(ex);
                    }
                }
            }

            if (exceptions.Count > 0) {
                throw new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// By default no devices are returned, so Publish does nothing unless a subclass provides
        /// the map from device to files.
        /// </summary>
        protected virtual Dictionary<Device, List<string>> GetDevicesToSync() => new();

        /// <summary>
        /// Describes one planned transfer. Size is the local file size for local entries and the
        /// listed size for FTP remote entries. The Convert flags are set only on file-copy local
        /// entries.
        /// </summary>
        private class SyncFile {
            public string LocalPath { get; set; }
            public string RemotePath { get; set; }
            public long Size { get; set; }

            public bool Convert => ConvertToMp3 || ConvertToMp4;
            public bool ConvertToMp3 { get; internal set; }
            public bool ConvertToMp4 { get; internal set; }
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Keeps an id in an alessandria.id file inside the folder. The file is created empty when
        /// it is absent. A non-empty id that differs from the stored one overwrites it and is
        /// returned; otherwise the stored content is returned unchanged. For example, calling with
        /// "42" on a new folder writes "42" and returns it, and a later call with no id also
        /// returns "42".
        /// </summary>
        protected string EnsureKeyFile(string folderPath, string id = null) {
            string alessandriaKeyFilePath = Path.Combine(folderPath, "alessandria.id");
            if (!File.Exists(alessandriaKeyFilePath)) {
                File.WriteAllText(alessandriaKeyFilePath, string.Empty);
            }

            string currentIdValue = File.ReadAllText(alessandriaKeyFilePath);

            if (!string.IsNullOrEmpty(id) && id != currentIdValue) {
                File.WriteAllText(alessandriaKeyFilePath, id);

                return id;
            } else {
                return currentIdValue;
            }
        }

        /// <summary>
        /// Lowercase with a leading dot, because the Is* helpers compare them against lowercased
        /// extensions.
        /// </summary>
        protected static readonly List<string> _videoExtensions = new(){".mkv", ".mp4", ".avi"};
        /// <summary>
        /// Compared exactly and with case against the container argument of IsVideo and IsAudio,
        /// with no lowercasing.
        /// </summary>
        protected static readonly List<string> _videoContainers = new() { "matroska,webm", "mov,mp4,m4a,3gp,3g2,mj2", "avi" };
        protected static readonly List<string> _imageExtensions = new() { ".jpg", ".jpeg", ".png", ".jp2" };
        protected static readonly List<string> _ecomicsExtensions = new() { ".cbz", ".cbr", ".cb7", ".pdf" };
        protected static readonly List<string> _audioExtensions = new() { ".mp3", ".flac", ".wav", ".wma", ".ogg" };
        protected static readonly List<string> _audioContainers = new() { "mp3", "flac", "wav", "asf", "ogg" };
        protected static readonly List<string> _bookExtensions = new() {
            ".epub"
        };

        /// <summary>
        /// Configured library roots are removed from the path and the separators at both ends are
        /// trimmed. For example, "/media/Movies/A/b.mkv" under the root "/media/Movies" gives
        /// "A/b.mkv". Longer roots go first, so "/media/Movies2" is not cut by "/media/Movies".
        /// </summary>
        public string GenerateRelativePath(string fullPath) => fullPath.ReplaceMany(string.Empty, _configurationService.Configuration.Paths.AllLibraryPaths.OrderByDescending(o => o.Length).ToArray()).Trim(Path.DirectorySeparatorChar);

        /// <summary>
        /// True when either the file extension or the container name matches, and an empty path is
        /// checked by container alone. For example, IsVideo("a.MKV") is true because the extension
        /// is lowercased, and IsVideo(container: "avi") is true without any path.
        /// </summary>
        public static bool IsVideo(string filePath = "", string container = "") {
            return (!string.IsNullOrEmpty(filePath) && _videoExtensions.Contains(Path.GetExtension(filePath.FileNameSafe()).ToLower()))
                || _videoContainers.Contains(container);
        }

        public static bool IsImage(string filePath) {
            return _imageExtensions.Contains(Path.GetExtension(filePath.FileNameSafe()).ToLower());
        }

        public static bool IsEcomic(string filePath) {
            return _ecomicsExtensions.Contains(Path.GetExtension(filePath.FileNameSafe()).ToLower());
        }

        /// <summary>
        /// Works like IsVideo but uses the audio extension and container lists.
        /// </summary>
        public static bool IsAudio(string filePath = "", string container = "") {
            return (!string.IsNullOrEmpty(filePath) && _audioExtensions.Contains(Path.GetExtension(filePath.FileNameSafe()).ToLower()))
                   || _audioContainers.Contains(container);
        }

        /// <summary>
        /// Has no container check, so only a non-empty path with an .epub extension matches.
        /// </summary>
        public static bool IsBook(string filePath = "") {
            return (!string.IsNullOrEmpty(filePath) && _bookExtensions.Contains(Path.GetExtension(filePath.FileNameSafe()).ToLower()));
        }

        /// <summary>
        /// Depends on LocateFolderPath returning an empty string when no library folder contains
        /// the name.
        /// </summary>
        protected bool FolderExists(string folderName) {
            return !string.IsNullOrEmpty(LocateFolderPath(folderName));
        }

        /// <summary>
        /// Returns the absolute path in the first library folder, in configuration order, that
        /// contains folderName. Once one matches, later folders are not checked.
        /// </summary>
        protected string LocateFolderPath(string folderName) {
            string folderPath = string.Empty;
            foreach (var libraryFolderPath in LibraryFolderPaths) {
                if (FileHelpers.DirectoryExists(Path.Combine(libraryFolderPath, folderName))) {
                    folderPath = new DirectoryInfo(Path.Combine(libraryFolderPath, folderName)).FullName;
                    break;
                }
            }

            return folderPath;
        }

        protected bool FileExists(string relativeFileName) {
            return !string.IsNullOrEmpty(LocateFilePath(relativeFileName));
        }

        /// <summary>
        /// The returned path is the configured root combined with the name, without making it
        /// absolute. An absolute relativeFileName replaces the root in Path.Combine.
        /// </summary>
        protected string LocateFilePath(string relativeFileName) {
            string filePath = string.Empty;
            foreach (var libraryFolderPath in LibraryFolderPaths) {
                if (FileHelpers.FileExists(Path.Combine(libraryFolderPath, relativeFileName))) {
                    filePath = Path.Combine(libraryFolderPath, relativeFileName);
                    break;
                }
            }

            return filePath;
        }

        /// <summary>
        /// A separator is added before the prefix test, so the library root itself does not count
        /// as inside, and /media/Movies2/x is not inside /media/Movies. Case is ignored in the
        /// comparison.
        /// </summary>
        protected bool InCurrentLibraries(string path) {
            foreach (string libraryFolderPath in LibraryFolderPaths) {
                if (path.StartsWith($"{libraryFolderPath}{Path.DirectorySeparatorChar}", StringComparison.InvariantCultureIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Splits the name on dots and underscores and joins the pieces with single spaces.
        /// </summary>
        protected string DeUndergroundName(string name) {
            return string.Join(" ", name.CleanSplit(".", "_"));
        }
        #endregion
    }
}
