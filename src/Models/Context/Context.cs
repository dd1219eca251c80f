/*
 * Holds the application's collections in memory and keeps each one in its own
 * Indexes/<PropertyName>.json file. The constructor caches the public properties, loads every list
 * whose file exists, and then starts a thread that persists the lists. Save only raises a flag,
 * which that thread checks every second, so many Save calls within one second end in a single
 * write pass. A static lock keeps Load, the persist pass and the Hangfire Backup job from
 * overlapping. ByType and ContentItemByFullTextIndexId look up items across the lists.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Books;
using Alessandria.Models.Context.Comics;
using Alessandria.Models.Context.Monitoring;
using Alessandria.Models.Context.Movies;
using Alessandria.Models.Context.Music;
using Alessandria.Models.Context.Notes;
using Alessandria.Models.Context.Profiles;
using Alessandria.Models.Context.Shows;
using Hangfire;
using Hangfire.Server;
using NLog;
using FileMode = System.IO.FileMode;
using LogManager = NLog.LogManager;
using System;
using System.IO;
using System.Threading;
using SharpCompress.Common;
using SharpCompress.Writers;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Alessandria.ContractResolvers;

namespace Alessandria.Models.Context
{
    public class Context
    {
        private readonly NLog.Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Serializes Load and Backup against the persist loop, so files are never read and written
        /// at the same time.
        /// </summary>
        private static readonly Lock _lock = new ();

        public ContextList<Alessandria.Models.Context.Profiles.Profile> Profiles { get; set; } = new();
        public ContextList<Alessandria.Models.Context.Comics.Series> Series { get; set; } = new();
        public ContextList<Alessandria.Models.Context.Movies.Movie> Movies { get; set; } = new();
        public ContextList<Alessandria.Models.Context.Music.Track> Tracks { get; set; } = new();
        public ContextList<Alessandria.Models.Context.Books.Book> Books { get; set; } = new();
        public ContextList<Alessandria.Models.Context.Shows.Show> Shows { get; set; } = new();

        public ContextList<Alessandria.Models.Context.Monitoring.ProposedDownload> ProposedDownloads { get; set; } = new();
        public ContextList<Alessandria.Models.Context.System.Message> Messages { get; set; } = new();
        public ContextList<Alessandria.Models.Context.Notes.Note> Notes { get; set; } = new();

        private readonly Dictionary<string, string> _lastHashes = new();

        /// <summary>
        /// Cached once in the constructor for ByType; Load and Persist query the properties again
        /// on each pass.
        /// </summary>
        private readonly PropertyInfo[] _properties;

        public static readonly string IndexesDirectoryPath;
        public static readonly string IndexesBackupDirectoryPath;

        /// <summary>
        /// Runs once before Context is first used, so both directories exist before any Load,
        /// Persist or Backup touches them.
        /// </summary>
        static Context()
        {
            IndexesDirectoryPath = Path.Combine(Program.DataPath, "Indexes");
            IndexesBackupDirectoryPath = Path.Combine(Program.DataPath, "IndexesBackup");
            if (!Directory.Exists(IndexesDirectoryPath))
                Directory.CreateDirectory(IndexesDirectoryPath);

            if (!Directory.Exists(IndexesBackupDirectoryPath))
                Directory.CreateDirectory(IndexesBackupDirectoryPath);
        }

        public Context()
        {
            _properties = GetType().GetProperties();
            Load();
            // The thread starts only after Load has returned, so a persist pass never runs during
            // the initial load.
            _persistThread = new Thread(Persist);
            _persistThread.Start();
        }

        public void Load()
        {
            using (_lock.EnterScope())
            {
                // Every public property is cast to ContextList. A missing file leaves that list as
                // its property initializer built it.
                foreach (var contextListProperty in GetType().GetProperties())
                {
                    string path = Path.Combine(IndexesDirectoryPath, $"{contextListProperty.Name}.json");
                    ContextList contextList = (ContextList)contextListProperty.GetValue(this);
                    if (File.Exists(path))
                    {
                        contextList.Load(path);
                    }
                }
            }
        }

        private bool _persistRequested = false;
        private readonly Thread _persistThread;
        private readonly Thread _backupThread;

        public void Save()
        {
            // Only sets a flag, so the caller never waits for disk I/O. The write happens on the
            // persist thread within about a second.
            _persistRequested = true;
        }

        private void Persist()
        {
            while (true)
            {
                // Polls once per second, so at most one write pass runs per second however often
                // Save is called.
                Thread.Sleep(1000);
                if (_persistRequested)
                {
                    using (_lock.EnterScope())
                    {
                        // The flag is cleared before writing. A Save that arrives during the pass
                        // sets it again and triggers another pass on the next tick.
                        _persistRequested = false;
                        foreach (var contextListProperty in GetType().GetProperties())
                        {
                            ContextList contextList = (ContextList)contextListProperty.GetValue(this);
                            if (contextList != null)
                            {
                                // A failure on one list is logged and the remaining lists are
                                // still written; the next pass tries again.
                                try
                                {
                                    string path = Path.Combine(IndexesDirectoryPath, $"{contextListProperty.Name}.json");
                                    contextList.PersisitIfDifferent(path);
                                }
                                catch (Exception ex)
                                {
                                    _log.Error(ex);
                                    _persistRequested = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hangfire job. A zero timeout on the concurrency lock makes an overlapping run fail at
        /// once instead of waiting, and one automatic retry is allowed.
        /// </summary>
        [DisableConcurrentExecution(0)]
        [AutomaticRetry(Attempts = 1)]
        public static void Backup(PerformContext performContext)
        {
            // The timestamp is UTC to the second in yyyyMMddHHmmss form, so the archive names sort
            // by time.
            string outPath = Path.Combine(IndexesBackupDirectoryPath, $"backup_{DateTime.UtcNow:yyyyMMddHHmmss}.tar.gz");
            using (_lock.EnterScope())
            using (var fs = File.OpenWrite(outPath))
            {
                using (var writer = WriterFactory.OpenWriter(fs, ArchiveType.Tar, new WriterOptions(CompressionType.GZip)))
                {
                    // Writes every file under the Indexes directory, subfolders included, into one
                    // gzip-compressed tar archive.
                    writer.WriteAll(IndexesDirectoryPath, "*", SearchOption.AllDirectories);
                }
            }
        }

        /// <summary>
        /// Hangfire job that deletes any backup file created more than five days before the current
        /// local time. For example, a file created six days earlier is removed and one created four
        /// days earlier is kept.
        /// </summary>
        [DisableConcurrentExecution(0)]
        [AutomaticRetry(Attempts = 1)]
        public static void RemoveOldBackups(PerformContext performContext)
        {
            foreach (var file in Directory.GetFiles(IndexesBackupDirectoryPath, "*"))
            {
                if (File.GetCreationTime(file) < DateTime.Now.AddDays(-5))
                    File.Delete(file);
            }
        }

        /// <summary>
        /// Returns the first property whose type is exactly ContextList&lt;T&gt;, so
        /// ByType&lt;Movie&gt;() returns Movies. If no property matches, the result is null.
        /// </summary>
        public ContextList<T> ByType<T>() where T : BaseModel
        {
            PropertyInfo property = _properties.FirstOrDefault(o => o.PropertyType == typeof(ContextList<T>));
            if (property != null)
            {
                return (ContextList<T>)property.GetValue(this);
            }

            return null;
        }

        /// <summary>
        /// Parses ids of the form Type/id for Book, Movie and Track, and Type/parentId/x/id for
        /// Show and Series, where the third segment is ignored. For example, Series/a/b/c returns
        /// item c of series a. Any other segment count or type returns null.
        /// </summary>
        public ContentItem ContentItemByFullTextIndexId(string fullTextIndexId)
        {
            ContentItem ret = null;
            string[] parts = fullTextIndexId.Split('/');
            if (parts.Length == 2)
            {
                string type = parts[0];
                string id = parts[1];
                switch (type)
                {
                    case "Book":
                        ret = Books.FindById(id);
                        break;
                    case "Movie":
                        ret = Movies.FindById(id);
                        break;
                    case "Track":
                        ret = Tracks.FindById(id);
                        break;
                }
            }

            if (parts.Length == 4)
            {
                string type = parts[0];
                string parentId = parts[1];
                string id = parts[3];
                switch (type)
                {
                    case "Show":
                        ret = Shows.FindById(parentId).ContentItems.FindById(id);
                        break;
                    case "Series":
                        ret = Series.FindById(parentId).ContentItems.FindById(id);
                        break;
                }
            }

            return ret;
        }
    }

    /// <summary>
    /// Non-generic base that lets Context load and persist every list through reflection without
    /// knowing its item type.
    /// </summary>
    public abstract class ContextList
    {
        /// <summary>
        /// One lock for every list, nested ones included, so that no list changes while the persist
        /// thread serializes.
        /// </summary>
        protected static readonly Lock _lock = new();

        public abstract void Load(string path);

        public abstract void PersisitIfDifferent(string path);

        /// <summary>
        /// IgnoreCycles writes null instead of failing when an object refers back to one that is
        /// already being serialized.
        /// </summary>
        protected JsonSerializerOptions _serializerOptions = new()
        {
            TypeInfoResolver = new PersistJsonTypeInfoResolver(),
            WriteIndented = true,
            // RSAParameters keeps its values in fields.
            IncludeFields = true,
            ReferenceHandler = ReferenceHandler.IgnoreCycles
        };
    }
}
