using Alessandria.Helpers;
using Alessandria.Helpers.EpubSharp;
using Alessandria.Helpers.EpubSharp.Format;
using Alessandria.Models.Context.Books;
using Alessandria.Models.Context.Profiles;
using Cloud.Dralenex.Shared.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HandlebarsDotNet;
using Hangfire.Logging;

namespace Alessandria.Services.Libraries;

public class BookLibrary : BaseLibrary<Book>
{
    /// <summary>
    /// Fields in a file name are separated by " _ ", e.g. "A &amp; B _ Saga [2] _ 2001 _ Title _
    /// 978…". The greedy groups mean extra separators end up in the authors group.
    /// </summary>
    private static readonly List<Regex> _fileNameParseRegexs =
    [
        new Regex("(?<authors>.*)\\s+_\\s+(?<series>.*)\\s+_\\s+(?<year>.*)\\s+_\\s+(?<title>.*)\\s+_\\s*(?<isbn>.*)", RegexOptions.IgnoreCase | RegexOptions.Compiled),
    ];

    public BookLibrary(ConfigurationService configurationService, Models.Context.Context context, MessageService messageService) : base(configurationService, context, messageService)
    {
    }

    protected override async void ImportBlackHole()
    {
        _log.Info("Importing video files from BlackHole");
        var files = Directory.GetFiles(_blackHoleFolderPath, "*.*", SearchOption.AllDirectories)
            .Where(IsBook)
            .ToList();

        if (files.Count == 0)
        {
            _log.Info("BlackHole does not contain any video file");
            return;
        }

        foreach (var filePath in files)
        {
            _log.Info($"Processing {filePath}");
            var relativeFilePath = GenerateRelativePath(filePath);
            // The case-insensitive check keeps re-runs from indexing the same file twice.
            if (!_context.Books.Any(o => o.RelativePath.Equals(relativeFilePath, StringComparison.InvariantCultureIgnoreCase)))
            {
                _log.Info("Adding book to index");
                var book = new Book()
                {
                    FullPath = filePath,
                    RelativePath = relativeFilePath,
                    InBlackhole = true
                };
                _context.Books.Add(book);
            }
            _log.Info($"Processed {filePath}");
        }

        _context.Save();
        _log.Info("Done importing video files from BlackHole");
    }

    internal override void SearchMoved()
    {
        _log.Info("Searching for moved books");
        foreach (var book in _context.Books.Where(o => o.InBlackhole == false ))
        {
            try
            {
                // If locating fails, the book keeps its previous path and only the error is
                // logged.
                book.FullPath = LocateFilePath(book.RelativePath);
                var di = new DirectoryInfo(book.FullPath);
                book.LastUpdate = di.LastWriteTime;
            }
            catch(Exception ex)
            {
                _log.Error(book.RelativePath);
                _log.Error(ex);
            }
        }

        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");
        _log.Info("Done searching for moved books");
    }

    internal override void SearchNew(string libraryFolderPath)
    {
        _log.Info("Searching for new books");
        var bookPaths = Directory.EnumerateFiles(libraryFolderPath, "*.*", SearchOption.AllDirectories).Where(IsBook).ToList();
        foreach (var bookPath in bookPaths)
        {
            _log.Info($"Performing a quick check of {bookPath}");
            var relativeFilePath = GenerateRelativePath(bookPath);
            if (!_context.Books.Any(a => a.RelativePath.Equals(relativeFilePath, StringComparison.CurrentCultureIgnoreCase)))
            {
                _log.Info("Adding book to index");
                var book = new Book()
                {
                    FullPath = bookPath,
                    RelativePath = relativeFilePath,
                };

                _context.Books.Add(book);
            }
        }
        
        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");
        _log.Info("Done searching for new books");
    }

    protected override void RemoveMissing()
    {
        _log.Info("Removing missing books");
        // ToList lets books be removed while looping. Import-folder books are never removed here.
        foreach (var book in _context.Books.Where(o => o.InBlackhole == false).ToList())
        {
            // A book is dropped when it has no path, lies outside the current libraries, or its
            // file is gone.
            if (string.IsNullOrEmpty(book.FullPath) || !InCurrentLibraries(book.FullPath) || !File.Exists(book.FullPath))
            {
                _log.Info($"Removing Book {book.RelativePath}");
                _log.Info($"Deleting Cache");
                if (FileHelpers.DirectoryExists(Path.Combine(CacheRootFolderPath, book.Id.ToString()), true))
                {
                    Directory.Delete(Path.Combine(CacheRootFolderPath, book.Id.ToString()), true);
                }
                _log.Info("Removing from index");
                _context.Books.RemoveById(book.Id);
            }
        }
        
        _log.Info("Saving changes");
        _context.Save();
        _log.Info("Done saving changes");
        _log.Info("Done removing missing books");
    }

    public override async Task Inspect(bool forceMetadataInspection = false, bool forceContentInspection = false)
    {
        // Ids are snapshotted first. A failing book is logged and broadcast, and the loop goes on.
        foreach (var id in _context.Books.Select(o => o.Id).ToList())
        {
            try
            {
                var inspectStart = DateTimeOffset.Now;
                _log.Info($"Inspecting {id}");
                await Inspect(id, forceMetadataInspection, forceContentInspection);
                _log.Info($"Done inspecting; took {DateTimeOffset.Now.Subtract(inspectStart).TotalMilliseconds:###,###,##0} ms");
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"When inspecting {id}");
                _messageService.Broadcast(ex, $"When inspecting {id}");
            }
        }
    }

    public override async Task Inspect(string id, bool forceMetadataInspection = false, bool forceContentInspection = false)
    {
        var book = _context.Books.FindById(id);

        // The cache folder is keyed by book id, and RemoveMissing deletes the same folder.
        var cacheFolderPath = Path.Combine(CacheRootFolderPath, book.Id.ToString());
        if (!FileHelpers.DirectoryExists(cacheFolderPath, true))
        {
            _log.Info("Cache folder does not exist, creating");
            Directory.CreateDirectory(cacheFolderPath);
        }
        var fileInfo = new FileInfo(book.FullPath);
        book.LastUpdate = fileInfo.LastWriteTime;
        book.MainFileSize = fileInfo?.Length;
        
        if (book.ShouldScanMetadata || forceMetadataInspection)
        {
            _log.Info("Refreshing metadata");

            // When several patterns match, the one with the most groups wins. The count includes
            // group 0.
            var fileNameParsingMatch = _fileNameParseRegexs
                .Select(o => o.Match(Path.GetFileNameWithoutExtension(book.FileName)))
                .Where(o => o.Success)
                .OrderByDescending(o => o.Groups.Count)
                .FirstOrDefault();
            if (fileNameParsingMatch != null)
            {
                // Groups are looked up by name, so each pattern sets only the fields it captures.
                if (fileNameParsingMatch.Groups.ContainsKey("primaryAuthorName"))
                {
                    book.PrimaryAuthorName = fileNameParsingMatch.Groups["primaryAuthorName"].Value;
                }

                if (fileNameParsingMatch.Groups.ContainsKey("authors"))
                {
                    book.Authors = fileNameParsingMatch.Groups["authors"].Value
                        .Split("&", StringSplitOptions.RemoveEmptyEntries)
                        .Select(o => o.Trim())
                        .ToList();
                    // A group such as "A & B" gives Authors ["A", "B"] and primary author "A".
                    // This overrides any primaryAuthorName group set above.
                    book.PrimaryAuthorName = book.Authors.FirstOrDefault();
                }

                if (fileNameParsingMatch.Groups.ContainsKey("seriesName"))
                {
                    book.SeriesName = fileNameParsingMatch.Groups["seriesName"].Value;
                }

                if(fileNameParsingMatch.Groups.ContainsKey("series"))
                {
                    // "Saga [2.5]" splits into "Saga" and "2.5". An empty series group gives an
                    // empty array, so series[0] throws and the whole-library Inspect logs and
                    // broadcasts it.
                    var series = fileNameParsingMatch.Groups["series"].Value
                        .Split("[", StringSplitOptions.RemoveEmptyEntries)
                        .Select(o => o.Trim(' ', '[', ']'))
                        .ToArray();
                    // A series field of exactly "No" means the book has no series, so both series
                    // fields are cleared.
                    if (series[0] != "No")
                    {
                        book.SeriesName = series[0];
                        // en-GB parsing reads "2.5" with a dot whatever the server culture is.
                        if (series.Length > 1 && decimal.TryParse(series[1], System.Globalization.CultureInfo.CreateSpecificCulture("en-GB"), out var seriesOrder))
                        {
                            book.SeriesOrder = seriesOrder;
                        }
                    }
                    else
                    {
                        book.SeriesName = null;
                        book.SeriesOrder = null;
                    }
                }

                // A dedicated seriesOrder group overrides the order taken from the series
                // brackets.
                if (fileNameParsingMatch.Groups.ContainsKey("seriesOrder") && decimal.TryParse(fileNameParsingMatch.Groups["seriesOrder"].Value, System.Globalization.CultureInfo.CreateSpecificCulture("en-GB"), out var seriesOrder2))
                {
                    book.SeriesOrder = seriesOrder2;
                }

                if (fileNameParsingMatch.Groups.ContainsKey("year") && int.TryParse(fileNameParsingMatch.Groups["year"].Value, out var year))
                {
                    book.Year = year;
                }

                if (fileNameParsingMatch.Groups.ContainsKey("title"))
                {
                    book.Title = fileNameParsingMatch.Groups["title"].Value;
                }

                if (fileNameParsingMatch.Groups.ContainsKey("isbn"))
                {
                    book.ISBN = fileNameParsingMatch.Groups["isbn"].Value;
                }
            }

            // Values embedded in the EPUB take precedence. File-name values only fill gaps, and
            // title and author fall back to "N/A".
            var epub = EpubReader.Read(book.FullPath);
            var metadata = epub.Format.Opf.Metadata;
            book.PrimaryAuthorName = metadata.FirstAuthor ?? book.PrimaryAuthorName ?? "N/A";
            book.ISBN = metadata.ISBN ?? book.ISBN ?? string.Empty;
            book.Title = metadata.Title ?? book.Title ?? "N/A";
            book.Description = metadata.Description ?? book.Description ?? string.Empty;
            book.SeriesName = metadata.SeriesName ?? book.SeriesName ?? string.Empty;
            book.SeriesOrder = metadata.SeriesOrder ?? book.SeriesOrder;
            book.Year = metadata.Year ?? book.Year;
            // Length counts HTML resources. Reading progress is compared against it when choosing
            // what to sync.
            book.Length = epub.Resources.Html.Count;

            var coverBytes = epub.CoverImage;
            // The preview has a fixed name and is overwritten on every scan. The placeholder path
            // is relative to the working directory.
            var coverPath = Path.Combine(cacheFolderPath, "_preview.jpg" );
            if (coverBytes != null)
            {
                ImageHelper.ResizeAndSaveAsJpg(coverBytes, coverPath, 400);
            }
            else
            {
                ImageHelper.ResizeAndSaveAsJpg("Resources/file-404.png", coverPath, 400);
            }
            // The stored path is relative to the cache folder, and only backslashes are trimmed
            // from its start.
            book.PreviewImageRelativePath = coverPath.Replace(_configurationService.Configuration.Paths.CacheFolderPath, string.Empty).Trim('\\');
            // Rewrites the file's own metadata from the merged values above.
            UpdateOpf(book);

            book.LastMetadataScan = DateTimeOffset.Now;
            _log.Info("Saving changes");
            _context.Save();
            _log.Info("Done saving changes");
        }
    }

    protected override void ReorgFiles()
    {
        foreach (var id in _context.Books.Select(o => o.Id).ToList())
        {
            try
            {
                ReorgFiles(id);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }
    }

    protected override void ReorgFiles(string id)
    {
        var book = _context.Books.FindById(id);
        _log.Info($"Reorganizing files for movie {book.Title}");
      
        // Renaming needs title, primary author and year, because the naming template uses them.
        if (string.IsNullOrEmpty(book.Title) || string.IsNullOrEmpty(book.PrimaryAuthorName) || !book.Year.HasValue)
        {
            _log.Warn("Either we don't have a title or the year, can't generate a proper naming schema");
            return;
        }

        var template = Handlebars.Compile(_configurationService.Configuration.Maintenance.EpubNaming.Linearize());
        // Template placeholders are Book property names. The current extension is kept.
        var newFileName = template(book) + Path.GetExtension(book.FullPath);
        var newFullPath = Path.Combine(book.FolderPath, newFileName.FileNameSafe());
        // An unchanged name means no move and no save.
        if (newFullPath == book.FullPath) return;

        // File.Move throws when the target exists, and ReorgFiles logs it.
        File.Move(book.FullPath, newFullPath);
        book.FullPath = newFullPath;
        // RelativePath follows the move so SearchNew does not index the renamed file again.
        book.RelativePath = GenerateRelativePath(newFullPath);
        _context.Save();
    }

    protected override Dictionary<Device, List<string>> GetDevicesToSync()
    {
        return _context.Profiles.SelectMany(o => o.Devices).ToDictionary(o => o, o =>
        {
            // A book goes to a device when marked for it, unless the device's profile has read it
            // and read items are not published. With Length 40, Progress 40 counts as read and 39
            // does not.
            return _context.Books.Where(m => 
                m.ToDevices.Contains(o.Id) 
                && (o.PublishReadElements 
                    || !m.ProfileRelations.Any(p => p.ProfileId == o.Parent.Id && !(p.Progress < m.Length))
                ))
                .Select(m => m.FullPath)
                .ToList();
        });
    }

    internal void UpdateOpf(Book book)
    {
        var epub = EpubReader.Read(book.FullPath);
        var writer = new EpubWriter(epub);
        // Existing metadata is cleared, so only the fields below survive. Description is not
        // written.
        writer.ClearMetadata();
        writer.SetTitle(book.Title);
        var authors = (book.Authors ?? []);
        // The primary author is added so it is written even when Authors is empty. Distinct and
        // the empty check keep each name once.
        authors.Add(book.PrimaryAuthorName);
        foreach (var  author in authors.Where(o => !String.IsNullOrEmpty(o)).Distinct())
        {
            writer.AddAuthor(author);
        }

        if (book.Year != null)
        {
            writer.SetPublished($"{book.Year}");
        }

        if (!String.IsNullOrEmpty(book.SeriesName))
        {
            writer.SetSeriesName(book.SeriesName);
        }

        if (book.SeriesOrder != null)
        {
            writer.SetSeriesOrder(book.SeriesOrder.Value);
        }

        if (!string.IsNullOrEmpty(book.ISBN))
        {
            writer.SetIsbn13(book.ISBN);
        }
        // Overwrites the source file in place.
        writer.Write(book.FullPath);
        
    }
}
