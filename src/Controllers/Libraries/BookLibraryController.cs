/*
 * Serves the HTTP API for the book library: statistics, search, filtered paging, per-profile
 * reading progress and bookmarks, device sync lists, file moves and deletes, metadata refresh, and
 * reading EPUB chapters as HTML. Actions read books through the shared _context and save it after
 * they change something. Progress, bookmarks and devices are keyed by the current profile from
 * _profileService. A book counts as finished for a profile when that profile's Progress reaches
 * the book's Length, and several queries repeat that test. Page reading opens the EPUB with
 * EpubReader, inlines its images and numbers paragraphs through AddParagraphIndex so the client
 * can place bookmarks and a resume point.
 */
using Alessandria.Extensions;
using Alessandria.Helpers;
using Alessandria.Helpers.EpubSharp;
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Books;
using Alessandria.Services;
using Alessandria.Services.Libraries;
using Alessandria.Services.MetadataProviders;
using Hangfire;
using HtmlAgilityPack;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Alessandria.Controllers.Libraries
{
    [ApiController, Route("api/booklibrary")]
	public class BookLibraryController : BaseController, ILibraryControllerWithoutContainers<Book>
    {
        /// <summary>
        /// OpenLibraryService fetches outside metadata for ContentItemSetOpenLibraryId; BookLibrary
        /// supplies inspection, OPF writing, relative paths, library folders and the cache root.
        /// </summary>
        private OpenLibraryService _openLibraryService;
        private readonly BookLibrary _bookLibrary;

        /// <summary>
        /// Direct children that AddParagraphIndex walks into rather than numbering as a whole:
        /// paragraphs, headings h1 to h5 and divs.
        /// </summary>
        private const string _indexableNodesXpath =
            "./*[self::p or self::h1 or self::h2 or self::h3 or self::h4 or self::h5 or self::div]";

        /// <summary>
        /// The complement of the set above: any direct child element outside it, such as a list or
        /// table, makes its parent count as one numbered paragraph.
        /// </summary>
        private const string _nonIndexableNodesXpath =
            "./*[not(self::p or self::h1 or self::h2 or self::h3 or self::h4 or self::h5 or self::div)]";
        
        public BookLibraryController(ProfileService profileService, 
            ConfigurationService configurationService,
            Context context,
            OpenLibraryService openLibraryService,
            BookLibrary bookLibrary) : base(profileService, configurationService, context)
        {
            _openLibraryService = openLibraryService;
            _bookLibrary = bookLibrary;
        }

        [HttpGet]
        [Route("statistics")]
        public LibraryStatistics<BaseItem> Statistics()
        {
            // A book with no relation for the current profile counts as remaining, just like one
            // whose Progress is below its Length.
            var model = new LibraryStatistics<BaseItem>
            {
                LibraryName = "ui.books",
                ContentItemsCount = _context.Books.Count,
                RemainingContentItemsCount = _context.Books.Count(c =>
                    !c.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= c.Length)),
            };

            // The guard avoids dividing by zero on an empty library; the result is a fraction,
            // e.g. 10 books with 4 remaining gives (10 - 4) / 10 = 0.6.
            if (model.ContentItemsCount > 0)
            {
                model.ProgressPercent = ((model.ContentItemsCount - model.RemainingContentItemsCount) / (double)model.ContentItemsCount);
            }

            // Books without a primary author are all counted under the single name "N/A", so
            // together they add at most one to the count.
            model.OtherCounts.Add("authors-count", _context.Books.Select(o => o.PrimaryAuthorName ?? "N/A").Distinct().Count());

            // Same query as Recent: unfinished books outside the blackhole, those with the most
            // progress first, then the most recently updated, capped at six.
            model.Recent = _context.Books.Where(o =>
                !o.InBlackhole && !o.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= o.Length)
             ).OrderByDescending(o => o.ProfileRelations.Where(p => p.ProfileId == _profileService.CurrentProfile.Id).Sum(p => p.Progress)).ThenByDescending(o => o.LastUpdate)
            .Take(6).Select(o => o.ForProfile(_profileService.CurrentProfile));

            return model;
        }

        [HttpGet]
        [Route("recent")]
        public IEnumerable<BaseItem> Recent()
        {
            // Books already started rank above untouched ones because their progress sum is
            // larger; ties, such as several at zero, fall back to LastUpdate, newest first.
            return _context.Books.Where(o =>
                !o.InBlackhole && !o.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= o.Length)
             ).OrderByDescending(o => o.ProfileRelations.Where(p => p.ProfileId == _profileService.CurrentProfile.Id).Sum(p => p.Progress)).ThenByDescending(o => o.LastUpdate)
             .Take(6).Select(o => o.ForProfile(_profileService.CurrentProfile));
        }

        [HttpGet]
        [Route("authors")]
        public IEnumerable<string> Authors()
        {
            // Unlike Series and Search, this list includes blackhole books and does not filter out
            // empty author names.
            return _context.Books.Select(o => o.PrimaryAuthorName).Distinct();
        }

        [HttpGet]
        [Route("search")]
        public IEnumerable<SearchResult> Search(string query, int resultLimitPerType = 10)
        {
            // Blackhole books are left out, as in Recent and the default list.
            var books = _context.Books.Where(o => !o.InBlackhole && (
                (!string.IsNullOrEmpty(o.Title) && o.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)) ||
                (!string.IsNullOrEmpty(o.PrimaryAuthorName) && o.PrimaryAuthorName.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            ));
            // An author's Value is the name, which the contentitems "author" filter takes.
            var authors = books.Where(o => !string.IsNullOrEmpty(o.PrimaryAuthorName) && o.PrimaryAuthorName.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .Select(o => o.PrimaryAuthorName).Distinct();
            // Starting from an empty sequence lets both groups be chained with Union, which also
            // drops results that compare equal.
            IEnumerable<SearchResult> results = Array.Empty<SearchResult>();
            // Each group is capped on its own, so up to twice resultLimitPerType results come
            // back. Book titles carry the author in parentheses, so a book found by its author
            // also matches the final sort. That sort is stable and puts results whose title
            // contains the query first, so authors stay ahead of books within each tier.
            results = results
                .Union(authors.Take(resultLimitPerType).Select(o => new SearchResult() { Type = BaseTypes.Author, Title = o, Value = o }))
                .Union(books.Take(resultLimitPerType).Select(o => new SearchResult() { Type = BaseTypes.Book, Title = $"{o.Title} ({o.PrimaryAuthorName})", Value = o.Id }))
                .OrderByDescending(o => o.Title.Contains(query, StringComparison.InvariantCultureIgnoreCase));
            return results;
        }

        /// <summary>
        /// The interface form takes the default limit of 10 per type.
        /// </summary>
        IEnumerable<SearchResult> ILibraryController<Book>.Search(string query) => Search(query);

        [HttpGet]
        [Route("series")]
        public IEnumerable<string> Series()
        {
            // Distinct on strings is case-sensitive, so "Dune" and "dune" are listed as two
            // series.
            return _context.Books.Where(o => !o.InBlackhole && !string.IsNullOrEmpty(o.SeriesName)).Select(o => o.SeriesName).Distinct();
        }

        [HttpPost]
        [Route("{itemId}/toDevice/{deviceId}")]
        public void AddToDevice(string itemId, string deviceId)
        {
            var book = _context.Books.FindById(itemId);
            // The device is looked up only for its name in the log; the id stored on the book is
            // the one from the route.
            var device = _profileService.CurrentProfile.Devices.FindById(deviceId);
            _log.Info("Adding " + book.Title + " to sync with " + device.Name);

            // Adding a device the book already lists returns without saving, so ToDevices holds
            // each id once.
            if (book.ToDevices.Contains(deviceId))
            {
                return;
            }

            book.ToDevices.Add(deviceId);
            _context.Save();
            _log.Info("Done adding " + book.Title + " to sync with " + device.Name);
        }

        [HttpDelete]
        [Route("{itemId}/toDevice/{deviceId}")]
        public void RemoveFromDevice(string itemId, string deviceId)
        {
            var book = _context.Books.FindById(itemId);
            var device = _profileService.CurrentProfile.Devices.FindById(deviceId);
            _log.Info("Removing " + book.Title + " from sync with " + device.Name);

            // Removing a device id the book does not list returns without saving.
            if (!book.ToDevices.Contains(deviceId))
            {
                return;
            }

            book.ToDevices.Remove(deviceId);
            _context.Save();
            _log.Info("Done removing " + book.Title + " from sync with " + device.Name);
        }

        [HttpGet]
        [Route("basepaths")]
        public List<string> BasePaths()
        {
            // The client can pass one of these paths back as the BasePath filter of
            // ContentItemsList.
            return _configurationService.Configuration.Paths.BookLibraryFolderPaths;
        }

        [HttpGet]
        [Route("forcemetadatainspection")]
        public void ForceMetadataInspection()
        {
            // Inspection of the whole library runs as a Hangfire background job, so the request
            // returns at once; ContentItemForceMetadataInspection instead awaits a single book
            // with the same flags.
            BackgroundJob.Enqueue(() => _bookLibrary.Inspect(true, false));
        }

        [HttpGet]
        [Route("contentitems")]
        public Pageable<Book> ContentItemsList([FromQuery]GetElementsParameters parameters)
        {
            var model = new Pageable<Book>();

            var filterViews = new List<string>();
            // FilterView is a comma-separated list such as "not-read,published"; each named view
            // narrows the result further.
            if (!string.IsNullOrEmpty(parameters.FilterView))
            {
                filterViews.AddRange(StringHelper.CleanSplit(parameters.FilterView, ","));
            }

            var elements = _context.Books.AsQueryable();

            // Blackhole and library books never mix in one listing: the blackhole view shows only
            // those, and every other request leaves them out.
            if (filterViews.Contains("blackhole"))
            {
                elements = elements.Where(o => o.InBlackhole);
            }
            else
            {
                elements = elements.Where(o => !o.InBlackhole);
            }


            if (parameters.Id != null)
            {
                elements = elements.Where(o => o.Id == parameters.Id);
            }

            if (!string.IsNullOrEmpty(parameters.BasePath))
            {
                // Any trailing separator is trimmed and one is appended, so "/books" matches
                // "/books/a.epub" but not "/books2/a.epub".
                elements = elements.Where(o => o.FullPath.StartsWith(parameters.BasePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar));
            }

            if (!string.IsNullOrEmpty(parameters.Author))
            {
                elements = elements.Where(o => o.PrimaryAuthorName == parameters.Author);
            }

            if (filterViews.Contains("not-read"))
            {
                elements = elements.Where(o =>
                    !o.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress >= o.Length)
                );
            }

            // A book never opened has no relation and is left out here, while "not-read" includes
            // it; both views together leave the books that are started but unfinished.
            if (filterViews.Contains("reading"))
            {
                elements = elements.Where(o =>
                    o.ProfileRelations.Any(p => p.ProfileId == _profileService.CurrentProfile.Id && p.Progress < o.Length)
                );
            }

            if (filterViews.Contains("published"))
            {
                // Only the current profile's devices count; a book sent only to another profile's
                // device is left out.
                elements = elements.Where(o =>
                    o.ToDevices.Intersect(_profileService.CurrentProfile.Devices.Select(d => d.Id)).Any()
                );
            }

            // Initials are gathered before the text filter, so the client's letter index stays
            // complete while a letter or search is applied. They are case-sensitive, so "a" and
            // "A" can both appear.
            model.Initials = elements.Where(o => !string.IsNullOrEmpty(o.Title) && o.Title.Length > 0)
                .Select(o => o.Title.Substring(0, 1)).Distinct().OrderBy(o => o).ToList();
            
            if (!string.IsNullOrEmpty(parameters.FilterText))
            {
                // Up to two characters act as a title prefix, e.g. a single initial "B" picked
                // from Initials; three or more search title, author and description anywhere.
                if (parameters.FilterText.Length > 2)
                {
                    elements = elements.Where(o => o.Title.Contains(parameters.FilterText, StringComparison.CurrentCultureIgnoreCase) ||
                      (!string.IsNullOrEmpty(o.PrimaryAuthorName) && o.PrimaryAuthorName.Contains(parameters.FilterText, StringComparison.CurrentCultureIgnoreCase)) ||
                      (!string.IsNullOrEmpty(o.Description) && o.Description.Contains(parameters.FilterText, StringComparison.CurrentCultureIgnoreCase)));
                }
                else
                {
                    elements = elements.Where(o => o.Title.StartsWith(parameters.FilterText, StringComparison.CurrentCultureIgnoreCase));
                }
            }
            
            // Count is taken before paging, so the client can work out the number of pages.
            model.Count = elements.Count();

            
            // PageNumber is zero-based: page 2 with size 20 skips 40 books and returns books 41 to
            // 60, sorted by author, series, series order, year and title.
            model.CurrentPage = elements.OrderBy(o => o.PrimaryAuthorName).ThenBy(o => o.SeriesName).ThenBy(o => o.SeriesOrder).ThenBy(o => o.Year).ThenBy(o => o.Title)
              .Skip(parameters.PageNumber * parameters.PageSize).Take(parameters.PageSize)
              .Select(o => o.ForProfile(_profileService.CurrentProfile));

            return model;
        }
        
        [HttpGet]
        [Route("contentitems/{contentItemId}")]
        public Book ContentItemDetails(string contentItemId)
        {
            // Returns the same profile projection of the book that the list endpoints use.
            return _context.Books.FindById(contentItemId).ForProfile(_profileService.CurrentProfile);
        }

        [HttpDelete]
        [Route("contentitems/{contentItemId}")]
        public void ContentItemRemove(string contentItemId)
        {
            var book = _context.Books.FindById(contentItemId);
            _log.Info("Deleting " + book.Title);

            // The length test refuses very short paths before anything is deleted. The order below
            // removes the file, then the book's folder under the cache root named by its id, then
            // the record.
            if (book.FullPath.Length > 10 && FileHelpers.FileExists(book.FullPath, true))
            {
                var cacheBookFolder = Path.Combine(_bookLibrary.CacheRootFolderPath, book.Id.ToString());

                System.IO.File.Delete(book.FullPath);
                Directory.Delete(cacheBookFolder, true);
                _context.Books.Remove(book);

                _log.Info("Deleted " + book.Title);
            }
            else
            {
                _log.Info("Error deleting " + book.Title + ": couldn't find the file or the file path is too short.");
                // Throwing here skips the save, so the record stays in the library.
                throw new Exception("Couldn't find the folder or the file path is too short.");
            }

            _context.Save();
            _log.Info("Done deleting contentItemId  " + book.Title);
        }

        [HttpPut]
        [Route("contentitems/{contentItemId}/completed/{completed}")]
        public void ContentItemMarkAs(string contentItemId, bool completed)
        {
            _log.Info("Marking contentItemId " + contentItemId + " as " + (completed ? "read" : "unread"));

            var contentItem = _context.Books.FindById(contentItemId);

            // The current profile's relation is created on first use; other profiles' progress is
            // untouched.
            var profileRelation = contentItem.ProfileRelations.FirstOrDefault(o => o.ProfileId == _profileService.CurrentProfile.Id);

            if (profileRelation == null)
            {
                profileRelation = new ContentItemProfileRelation();
                contentItem.ProfileRelations.Add(profileRelation);
                profileRelation.ProfileId = _profileService.CurrentProfile.Id;
            }

            // Marking as read sets Progress to Length, the value every finished test compares
            // against; unread resets it, e.g. Length 24 gives 24 or 0.
            profileRelation.Progress = completed ? contentItem.Length : 0;
            _context.Save();
            _log.Info("Done marking contentItemId " + contentItemId + " as " + (completed ? "read" : "unread"));
        }

        [HttpGet]
        [Route("contentitems/{contentItemId}/forcemetadatainspection")]
        public async Task ContentItemForceMetadataInspection(string contentItemId)
        {
            // The request waits until this one book has been inspected.
            await _bookLibrary.Inspect(contentItemId, true, false);
        }

        [HttpPut]
        [Route("contentitems/{contentItemId}/properties/{fieldName}")]
        public void ContentItemUpdateProperty(string contentItemId, string fieldName, [FromBody] JsonElement newValue)
        {
            var book = _context.Books.FindById(contentItemId);
            // The new value is written into the book's OPF metadata before saving, so a later
            // inspection reads it back.
            book.UpdatePropertyValue(fieldName, newValue);
            _bookLibrary.UpdateOpf(book);
            _context.Save();
        }

        [HttpPut]
        [Route("contentitems/{contentItemId}/basepath/{newBasePath}")]
        public void ContentItemMoveToBasePath(string contentItemId, [FromBody] string newBasePath)
        {
            // Only an exact match with one of the library folder paths is accepted.
            if (!_bookLibrary.LibraryFolderPaths.Contains(newBasePath)) throw new Exception($"'{newBasePath}' is not a valid destination.");

            var book = _context.Books.FindById(contentItemId);
            // The path below the base path is kept, so any author or series folders move along.
            var newFullPath = Path.Combine(newBasePath, book.RelativePath);
            // A file already at the destination stops the move before anything changes.
            if (System.IO.File.Exists(newFullPath)) throw new Exception("Destination file already exists.");

            _log.Info("Moving contentItemId " + contentItemId + " to " + newFullPath);
            // Parent folders are created because the relative path may include sub-folders that do
            // not yet exist under the new base.
            Directory.CreateDirectory(Path.GetDirectoryName(newFullPath));
            // The file is moved before the record changes, so a failed move leaves file and record
            // as they were.
            System.IO.File.Move(book.FullPath, newFullPath);
            book.FullPath = newFullPath;
            // RelativePath is worked out again by _bookLibrary from the new full path.
            book.RelativePath = _bookLibrary.GenerateRelativePath(newFullPath);
            // A blackhole book moved into a library base path is now in the library.
            book.InBlackhole = false;
            _context.Save();
            _log.Info("Done moving contentItemId " + contentItemId + " to " + newFullPath);
        }

        [Produces("text/plain")]
        [HttpGet]
        [Route("contentitems/{contentItemId}/sharelink")]
        public string ContentItemGetShareLink(string contentItemId, DateTimeOffset? notAfter)
        {
            // A book is always shared as the file itself, so the link is raw.
            var token = _profileService.GenerateShareToken(contentItemId, notAfter);
            // The token carries the optional expiry in notAfter; the interface form below shares
            // without one.
            return StreamsController.GetStreamUrl(token, BaseTypes.Book, contentItemId, true);
        }

        /// <summary>
        /// The interface form passes no expiry, so the token is made with a null notAfter.
        /// </summary>
        string ILibraryControllerWithoutContainers<Book>.ContentItemGetShareLink(string contentItemId) => ContentItemGetShareLink(contentItemId, null);

        [HttpGet]
        [Route("contentitems/{contentItemId}/pages/{pageNumber}")]
        public BookPage ContentItemPage(string contentItemId, int pageNumber)
        {
            var model = new BookPage();
            var book = _context.Books.FindById(contentItemId);
            // The page is looked up first, so a page the book lacks leaves the progress as it was.
            var epubBook = EpubReader.Read(book.FullPath);
            // pageNumber is one-based over the table of contents: page 1 is the first entry, page
            // 3 skips two. A page of 0 or below also gives the first entry, since Skip with a
            // count below one skips nothing.
            var chapter = epubBook.TableOfContents.Skip(pageNumber - 1).First();

            _log.Info("Updating progress for contentItemId " + contentItemId + " to " + pageNumber.ToString());
            var profileRelation = book.ProfileRelations.FirstOrDefault(o => o.ProfileId == _profileService.CurrentProfile.Id);

            if (profileRelation == null)
            {
                profileRelation = new ContentItemProfileRelation();
                book.ProfileRelations.Add(profileRelation);
                profileRelation.ProfileId = _profileService.CurrentProfile.Id;
            }
            // Max keeps progress from going back when an earlier chapter is reopened, e.g.
            // progress 7 and opening page 3 leaves 7.
            profileRelation.Progress = Math.Max(profileRelation.Progress, pageNumber);
            _log.Info("Done updating progress for contentItemId " + contentItemId + " to " + pageNumber.ToString());

            // The saved resume point for this page; with none, FirstOrDefault yields the default
            // value.
            model.FirstVisibleParagraph = book.Bookmarks.Where(o =>
                o.ProfileId == _profileService.CurrentProfile.Id && o.Page == pageNumber && o.Type == BookmarkTypes.FirstVisibleParagraph).Select(o => o.Paragraph)
                .FirstOrDefault();

            // This page's generic bookmarks, keyed by id, are what AddParagraphIndex matches to
            // paragraph numbers.
            model.Bookmarks = book.Bookmarks
                .Where(o => o.ProfileId == _profileService.CurrentProfile.Id && o.Page == pageNumber && o.Type == BookmarkTypes.Generic).OrderBy(o => o.Paragraph)
                .ToDictionary(o => o.Id, o => o);

            // The chapter's HTML is found among the EPUB's HTML resources by the file name of its
            // table of contents entry.
            var content = epubBook.Resources.Html.FirstOrDefault(o => o.FileName == chapter.FileName).TextContent;

            // Remove empty tags to avoid mythic problems on lack of top and bottom margins. This
            // runs before the paragraph anchors are added, which are empty tags too.
            var emptyTagsRegex = new Regex(@"<(\w+)\b[^>]*>\s*</\1\s*>");

            // Repeating until nothing matches removes nested empty tags from the inside out:
            // "<div><p></p></div>" becomes "<div></div>" on the first pass and "" on the second.
            // The backreference only pairs tags of the same name.
            while (emptyTagsRegex.IsMatch(content))
            {
                content = emptyTagsRegex.Replace(content, "");
            }

            var doc = new HtmlDocument();
            doc.LoadHtml(content);

            // HtmlAgilityPack returns null rather than an empty list when nothing matches, hence
            // the check.
            var imageNodes = doc.DocumentNode.SelectNodes("//img[@src]");
            if (imageNodes != null)
            {
                foreach (var imageNode in imageNodes)
                {
                    var fileUrl = imageNode.Attributes["src"].Value;
                    // Leading and trailing dots and slashes are trimmed so a relative src like
                    // "../images/a.jpg" becomes "images/a.jpg" and is matched as a suffix of an
                    // image's file name.
                    fileUrl = fileUrl.Trim('.', '/');
                    var internalImage =
                        epubBook.Resources.Images.FirstOrDefault(o => o.FileName.EndsWith(fileUrl));
                    if (internalImage != null)
                    {
                        // Each image found is inlined as a base64 data URI, so the returned HTML
                        // needs no further requests; an image that is not found keeps its src.
                        var image = "data:" + internalImage.MimeType + ";base64," +
                                    Convert.ToBase64String(internalImage.Content);
                        imageNode.Attributes["src"].Value = image;
                    }
                }
            }

            // Numbering starts at 0 from the body; the index returned after the last paragraph is
            // not needed here.
            AddParagraphIndex(doc.DocumentNode.SelectSingleNode("//body"), 0, model.Bookmarks);

            // Only the body's inner HTML is returned, so anything in the chapter's head is
            // dropped.
            model.Content = doc.DocumentNode.SelectSingleNode("//body").InnerHtml;
            // This save stores the progress set above; it comes after rendering, so a failure
            // while rendering leaves progress unsaved.
            _context.Save();

            return model;
        }

        /// <summary>
        /// Returns the index that follows the node's paragraphs, so paragraphs in nested
        /// containers are numbered on from the ones before them.
        /// </summary>
        private int AddParagraphIndex(HtmlNode node, int paragraphIndex, Dictionary<string, BookBookmark> bookmarks)
        {
            // A node becomes one paragraph when it has its own non-blank text, a direct img child,
            // or any non-indexable child element; otherwise only its p, h and div children are
            // walked. For a body of "<div><p>a</p><p>b</p></div><p>c</p>" the inner paragraphs get
            // 0 and 1, the last gets 2, and the div gets none.
            var hasInnerText = node.ChildNodes.Any(o =>
                o.NodeType == HtmlNodeType.Text && !string.IsNullOrEmpty(o.InnerText?.Trim()));
            var hasNonIndexableNodes = node.SelectNodes(_nonIndexableNodesXpath) != null;
            var hasImages = node.ChildNodes.Any(o => o.NodeType == HtmlNodeType.Element && o.Name == "img");

            if (hasInnerText || hasImages || hasNonIndexableNodes)
            {
                // The index attribute and an anchor named "p_N", put in as the first child, let
                // the client find and scroll to paragraph N.
                node.SetAttributeValue("data-paragraph-index", paragraphIndex.ToString());
                var aNode = HtmlNode.CreateNode("<a></a>");
                aNode.SetAttributeValue("name", $"p_{paragraphIndex}");
                node.PrependChild(aNode);

                // Only this page's generic bookmarks are passed in, so a match on the paragraph
                // number is enough; the first match marks the node.
                var bookmark = bookmarks.Values.FirstOrDefault(o => o.Paragraph == paragraphIndex);
                if (bookmark != null)
                {
                    node.AddClass("has-bookmark");
                    node.SetAttributeValue("data-bookmark-id", bookmark.Id.ToString());
                }
                return paragraphIndex + 1;
            }
            else
            {
                // Reaching this branch means every child element is indexable; a node with no such
                // children and no text returns the index unchanged.
                var childs = node.SelectNodes(_indexableNodesXpath);
                if (childs != null)
                {
                    foreach (var child in childs)
                    {
                        paragraphIndex = AddParagraphIndex(child, paragraphIndex, bookmarks);
                    }
                }
            }
            return paragraphIndex;
        }

        [HttpPut]
        [Route("contentitems/{contentItemId}/pages/{pageNumber}/firstvisibleparagraph/{firstVisibleParagraph}")]
        public void ContentItemUpdateFirstVisibleParagraph(string contentItemId, int pageNumber, int firstVisibleParagraph)
        {
            _log.Info("Updating FirstVisibleParagraph for contentItemId " + contentItemId + " to " + firstVisibleParagraph.ToString());
            var book = _context.Books.FindById(contentItemId);

            // Each profile has at most one first-visible-paragraph bookmark per page: it is
            // created on first update, overwritten afterwards, and read back by ContentItemPage.
            var bookmark = book.Bookmarks.FirstOrDefault(o =>
                o.ProfileId == _profileService.CurrentProfile.Id && o.Page == pageNumber &&
                o.Type == BookmarkTypes.FirstVisibleParagraph);

            if (bookmark == null)
            {
                bookmark = new BookBookmark();
                book.Bookmarks.Add(bookmark);
                bookmark.ProfileId = _profileService.CurrentProfile.Id;
                bookmark.Type = BookmarkTypes.FirstVisibleParagraph;
                bookmark.Page = pageNumber;
            }
            bookmark.Paragraph = firstVisibleParagraph;

            _context.Save();
            _log.Info("Done updating FirstVisibleParagraph for contentItemId " + contentItemId + " to " + firstVisibleParagraph.ToString());
        }

        [HttpPost]
        [Route("contentitems/{contentItemId}/bookmarks")]
        public void ContentItemEnsureBookmark(string contentItemId, [FromBody]BookBookmark bookmark)
        {
            _log.Info("Ensuring bookmark for contentItemId " + contentItemId);
            var book = _context.Books.FindById(contentItemId);

            // A bookmark that has an Id and belongs to the current profile is updated in place;
            // any other, including one carrying another profile's id, is added under the current
            // profile.
            if (!string.IsNullOrEmpty(bookmark.Id) && bookmark.ProfileId == _profileService.CurrentProfile.Id)
            {
                book.Bookmarks.Update(bookmark);
            }
            else
            {
                bookmark.ProfileId = _profileService.CurrentProfile.Id;
                book.Bookmarks.Add(bookmark);
            }

            _context.Save();
            _log.Info("Done ensuring bookmark for contentItemId " + contentItemId);
        }

        [HttpDelete]
        [Route("contentitems/{contentItemId}/bookmarks/{bookmarkId}")]
        public void ContentItemRemoveBookmark(string contentItemId, string bookmarkId)
        {
            _log.Info("Removing bookmark for contentItemId " + contentItemId + ",  bookmarkID " + bookmarkId);
            var book = _context.Books.FindById(contentItemId);

            book.Bookmarks.RemoveById(bookmarkId);

            _context.Save();
            _log.Info("Done removing bookmark for contentItemId " + contentItemId + ",  bookmarkID " + bookmarkId);
        }

        [HttpPut]
        [Route("contentitems/{contentItemId}/openlibraryid")]
        public async Task ContentItemSetOpenLibraryId(string contentItemId, string openLibraryId)
        {
            var book = _context.Books.FindById(contentItemId);
            book.OpenLibraryId = openLibraryId;
            // The id is set before GetData, so the book handed to it already carries it.
            await _openLibraryService.GetData(book);
            // The values found are written into the file first, or the inspection below would read
            // the old ones back over them.
            _bookLibrary.UpdateOpf(book);
            _context.Save();
            // This inspection passes true for both flags, where the other inspection calls pass
            // false as the second one.
            await _bookLibrary.Inspect(contentItemId, true, true);
        }

        [HttpPost]
        [Route("contentitems/{contentItemId}/movetolibrary")]
        public void ContentItemMoveToLibrary(string contentItemId)
        {
            _log.Info("Moving contentItemId " + contentItemId + " from blackhole to library");
            var book = _context.Books.FindById(contentItemId);
            // Only blackhole books can be moved here; any other book gets a 400 Bad Request.
            if (!book.InBlackhole)
            {
                throw new Cloud.Dralenex.Shared.Web.Exceptions.HttpException(System.Net.HttpStatusCode.BadRequest, "'" + book.Title + "' is not in the blackhole.");
            }

            // The file goes to the top of the first library folder with its file name kept, unlike
            // ContentItemMoveToBasePath, which keeps the relative path. File.Move throws if a file
            // of that name is already there, before the record changes.
            var destinationFullFilePath = Path.Combine(_bookLibrary.LibraryFolderPaths[0], Path.GetFileName(book.FullPath));
            System.IO.File.Move(book.FullPath, destinationFullFilePath);
            book.FullPath = destinationFullFilePath;
            book.RelativePath = _bookLibrary.GenerateRelativePath(destinationFullFilePath);
            book.InBlackhole = false;
            _context.Save();
            _log.Info("Done moving contentItemId " + contentItemId + " from blackhole to library");
        }

        [HttpGet]
        [Route("contentitems/{contentItemId}/download")]
        [ProducesResponseType(typeof(PhysicalFileResult), 200)]
        public PhysicalFileResult ContentItemDownload(string contentItemId)
        {
            var book = _context.Books.FindById(contentItemId);
            // The content type is picked from the file extension, e.g. ".pdf" gives
            // "application/pdf"; an unknown extension falls back to application/octet-stream.
            new FileExtensionContentTypeProvider().TryGetContentType(Path.GetFileName(book.FullPath), out var ct);
            return new PhysicalFileResult(book.FullPath, ct ?? "application/octet-stream");
        }
    }
}
