/*
 * Serves the files behind library items over HTTP: media content, preview images, comic pages,
 * subtitles, and remote preview images of proposed downloads relayed through this server. Each
 * action first unescapes the auth route segment, then accepts it as a profile credential or,
 * except in Proxy, as a share token bound to the requested item id. Stream and Subtitles look the
 * item up in the context by its type and pass it to a private helper. The helper checks the file
 * on disk and returns the file itself, a conversion stream or 404. The internal static builders
 * produce the URLs these routes expect, escaping auth so that the action's unescape restores it.
 */
using Alessandria.ActionResults;
using Alessandria.Helpers;
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Models.Context.Comics;
using Alessandria.Services;
using Alessandria.Services.Libraries;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Alessandria.Controllers
{
    [Route("api/streams")]
    public class StreamsController : BaseController
    {
        /// <summary>
        /// Passed on to StreamableContentResult when a media file is not sent as it is.
        /// </summary>
        private readonly MediaConversionService _mediaConversionService;
        /// <summary>
        /// Gives access to the comic library that supplies page and thumbnail image paths for
        /// issues.
        /// </summary>
        private readonly Librarian _librarian;
        /// <summary>
        /// Read only for the user agent that Proxy sends.
        /// </summary>
        private readonly IConfiguration _configuration;

        public StreamsController(ProfileService profileService,
                                 ConfigurationService configurationService,
                                 Context context,
                                 MediaConversionService mediaConversionService,
                                 Librarian librarian,
                                 IConfiguration configuration) : base(profileService, configurationService, context)
        {
            _mediaConversionService = mediaConversionService;
            _librarian = librarian;
            _configuration = configuration;
        }

        /// <summary>
        /// Dispatches on item type, then on stream type, and any pair not listed in the switches
        /// gives 404. A lookup that finds nothing leaves the variable null, and each helper turns
        /// null into 404. raw and pageNumber come from the query and are false and 0 when absent.
        /// pageNumber is passed on unchanged, so the helper's default of 1 does not apply here.
        /// </summary>
        [HttpGet]
        [Route("{auth}/{itemType}/{itemId}/{streamType}")]
        public IResult Stream(string auth, BaseTypes itemType, string itemId, StreamTypes streamType, [FromQuery] bool raw, [FromQuery] int pageNumber)
        {
            // Routing leaves an escaped "/" (%2F) in the value, and a share token is Base64.
            auth = Uri.UnescapeDataString(auth);
            // Verifica delle credenziali
            if (!_profileService.VerifyAuth(auth) && !_profileService.VerifyShareToken(auth, itemId))
                return Results.Unauthorized();

            switch (itemType)
            {
                case BaseTypes.Album:
                case BaseTypes.Artist:
                case BaseTypes.Author:
                    return Results.NotFound();

                case BaseTypes.Track:
                    var t = _context.Tracks.FindById(itemId);
                    return streamType switch
                    {
                        StreamTypes.Content      => StreamableContent(t, raw),
                        StreamTypes.PreviewImage => PreviewImage(t),
                        _ => Results.NotFound()
                    };
                case BaseTypes.Series:
                    var s = _context.Series.FindById(itemId);
                    return streamType switch
                    {
                        StreamTypes.PreviewImage => PreviewImage(s),
                        _ => Results.NotFound()
                    };
                case BaseTypes.Issue:
                    // Issues have no collection of their own, so the items of every series are
                    // scanned for the id and the first match is taken.
                    var issue = _context.Series.SelectMany(o => o.ContentItems).FirstOrDefault(c => string.Equals(c.Id, itemId));
                    return streamType switch
                    {
                        StreamTypes.PageThumbnail => PageImage(issue, pageNumber, true),
                        StreamTypes.Page          => PageImage(issue, pageNumber),
                        StreamTypes.PreviewImage  => PreviewImage(issue),
                        _ => Results.NotFound()
                    };
                case BaseTypes.Movie:
                    var m = _context.Movies.FindById(itemId);
                    return streamType switch
                    {
                        StreamTypes.Content      => StreamableContent(m, raw),
                        StreamTypes.PreviewImage => PreviewImage(m),
                        _ => Results.NotFound()
                    };

                case BaseTypes.Show:
                    var sh = _context.Shows.FindById(itemId);
                    return streamType switch
                    {
                        StreamTypes.PreviewImage => PreviewImage(sh),
                        _ => Results.NotFound()
                    };
                case BaseTypes.Episode:
                    // Episodes are found the same way, by scanning the items of all shows.
                    var e = _context.Shows.SelectMany(o => o.ContentItems).FirstOrDefault(c => c.Id == itemId);
                    return streamType switch
                    {
                        StreamTypes.Content      => StreamableContent(e, raw),
                        StreamTypes.PreviewImage => PreviewImage(e),
                        _ => Results.NotFound()
                    };

                case BaseTypes.Book:
                    // When no book matches, book?.FullPath is null and File.Exists returns false
                    // for it, so the Content arm is skipped and the request falls through to
                    // NotFound.
                    var book = _context.Books.FirstOrDefault(c => c.Id == itemId);
                    return streamType switch
                    {
                        // A book is served as its EPUB file, whatever raw says.
                        StreamTypes.Content when System.IO.File.Exists(book?.FullPath) => Results.File(book.FullPath, FileHelpers.GetContentTypeOrDefault(book.FileName, "application/octet-stream"), book.FileName),
                        StreamTypes.PreviewImage => PreviewImage(book),
                        _ => Results.NotFound()
                    };

                default:
                    return Results.NotFound();
            }
        }

        /// <summary>
        /// The subtitle file at the given position among the movie's or episode's subtitles, as
        /// WebVTT, or as the SRT on disk when raw=1.
        /// </summary>
        [HttpGet]
        [Route("{auth}/{itemType}/{itemId}/subtitles")]
        public IActionResult Subtitles(string auth, BaseTypes itemType, string itemId, [FromQuery] int index, [FromQuery] int raw)
        {
            // Same check as in Stream: a share token for this item id is enough.
            auth = Uri.UnescapeDataString(auth);
            if (!_profileService.VerifyAuth(auth) && !_profileService.VerifyShareToken(auth, itemId))
                return Unauthorized();

            // Only movies and episodes carry subtitles; any other type gives null and ends in 404
            // below.
            ContentItem item = itemType switch
            {
                BaseTypes.Movie => _context.Movies.FindById(itemId),
                BaseTypes.Episode => _context.Shows.SelectMany(o => o.ContentItems).FirstOrDefault(c => c.Id == itemId),
                _ => null
            };
            var subtitles = (item as Models.Context.Movies.Movie)?.Subtitles ?? (item as Models.Context.Shows.Episode)?.Subtitles;
            // index comes from the query and is 0 when absent, so a request without it gets the
            // first subtitle. Example: with 2 subtitles, index 2 or -1 gives 404.
            if (subtitles == null || index < 0 || index >= subtitles.Count)
                return NotFound();

            // Subtitle file names are stored relative to the item's folder.
            var filePath = Path.Combine(item.FolderPath, subtitles[index].FileName);
            if (!System.IO.File.Exists(filePath))
                return NotFound();

            // The whole file is read into memory and handed to the result together with the target
            // format; any raw value other than 1 selects VTT.
            return new SubtitleStreamActionResult(System.IO.File.ReadAllText(filePath), raw == 1 ? SubtitleFormats.SRT : SubtitleFormats.VTT);
        }

        /// <summary>
        /// The route segment is the Base64 form of the remote address, which the client receives
        /// from GetProxyUrl.
        /// </summary>
        [HttpGet]
        [Route("{auth}/proxy/{encodedRemoteUrl}")]
        public async Task<IResult> Proxy(string auth, string encodedRemoteUrl)
        {
            // Unlike the other actions, this one accepts only a profile credential, not a share
            // token.
            auth = Uri.UnescapeDataString(auth);
            // Verifica delle credenziali
            if (!_profileService.VerifyAuth(auth))
                return Results.Unauthorized();

            // Only the preview image of a proposed download is relayed, never any other address.
            if (!_context.ProposedDownloads.Any(o => o.EncodedImageLink == encodedRemoteUrl))
                return Results.NotFound();

            // Decoding happens only after the encoded value has matched a stored link, so only
            // addresses already recorded for a proposed download are requested.
            var remoteUrl = new Uri(StringHelper.Base64Decode(encodedRemoteUrl));

            try
            {
                // Redirects are not followed, so a 3xx answer counts as unsuccessful and its
                // status code is passed back to the client. Compressed bodies are decoded before
                // being relayed.
                var httpClientHandler = new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    AutomaticDecompression = System.Net.DecompressionMethods.All
                };

                using var httpClient = new HttpClient(httpClientHandler);
                // The user agent string comes from the configuration key UserAgents:Generic.
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(_configuration["UserAgents:Generic"]);

                var response = await httpClient.GetAsync(remoteUrl);
                if (response.IsSuccessStatusCode)
                {
                    // Content type and file name are taken from the remote response headers, and
                    // either may be null.
                    var mime = response.Content.Headers.ContentType?.MediaType;
                    var filename = response.Content.Headers.ContentDisposition?.FileName;

                    // The response body stream is handed to the file result, which writes it to
                    // the client.
                    var s = response.Content.ReadAsStream();
                    return Results.File(s, mime, filename);
                }
                else
                    return Results.StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                // Any failure in the request or in reading the body is logged and reported as a
                // 500 that points to the logs.
                _log.Error(ex); 

                return Results.InternalServerError("Controllare i log.");
            }
        }

        /// <summary>
        /// Preview paths are stored relative to the cache folder. A null item or an empty path
        /// gives 404 before any disk access.
        /// </summary>
        private IResult PreviewImage(BaseItem item)
        {
            if (string.IsNullOrEmpty(item?.PreviewImageRelativePath))
                return Results.NotFound();

            var filePath = Path.Combine(_configurationService.Configuration.Paths.CacheFolderPath, item.PreviewImageRelativePath ?? "");
            if (!System.IO.File.Exists(filePath))
                return Results.NotFound();

            var fileName = Path.GetFileName(filePath);
            // Range processing lets clients fetch parts of the image.
            return Results.File(filePath, FileHelpers.GetContentTypeOrDefault(fileName, "application/octet-stream"), fileName, enableRangeProcessing: true);
        }

        private IResult StreamableContent(ContentItemStreamable item, bool raw)
        {
            // A null item, an empty path or a file missing from disk all give 404.
            if (string.IsNullOrEmpty(item?.FullPath))
                return Results.NotFound();

            if (!System.IO.File.Exists(item.FullPath))
                return Results.NotFound();

            // The file is sent as it is when the caller asked for raw or the item's stream
            // descriptor says it can be streamed directly. Only when both are false does
            // StreamableContentResult take over. Example: raw=false with CanStream=true gives the
            // plain file.
            raw |= item.StreamDescriptor.CanStream;
            return raw ? Results.File(item.FullPath, FileHelpers.GetContentTypeOrDefault(item.FileName, "application/octet-stream"), item.FileName, enableRangeProcessing: true) : new StreamableContentResult(item, _mediaConversionService);
        }

        /// <summary>
        /// A null issue or a missing issue file gives 404 before the comic library is asked for
        /// anything.
        /// </summary>
        private IResult PageImage(Issue item, int pageNumber = 1, bool thumbnail = false)
        {
            if (string.IsNullOrEmpty(item?.FullPath))
                return Results.NotFound();
            
            if (!System.IO.File.Exists(item.FullPath))
                return Results.NotFound();

            string pageImagePath;
            try
            {
                // Returns the path of the page image or of its thumbnail; a FileNotFoundException
                // from it becomes 404.
                pageImagePath = _librarian.ComicLibrary.EnsureIssueCache(item, pageNumber, thumbnail);
            }
            catch (FileNotFoundException) 
            {
                return Results.NotFound();
            }
            
            // The content type is looked up from the image path's extension.
            return Results.File(pageImagePath, FileHelpers.GetContentTypeOrDefault(pageImagePath, "application/octet-stream"), pageImagePath, enableRangeProcessing: true);
        }

        #region Private properties
        /// <summary>
        /// The item types that have a Content stream; GetStreamUrl rejects every other type.
        /// </summary>
        private static readonly List<BaseTypes> _streamUrlBaseTypes =
        [
            BaseTypes.Track,
            BaseTypes.Episode,
            BaseTypes.Movie,
            BaseTypes.Book
        ];

        /// <summary>
        /// The two issue stream types that take a page number; GetIssuePageUrl rejects every other
        /// type.
        /// </summary>
        private static readonly List<StreamTypes> _issuePageStreamTypes =
        [
            StreamTypes.PageThumbnail,
            StreamTypes.Page
        ];
        #endregion

        #region Static methods
        /// <summary>
        /// Example: auth "a/b", type Track, id "42" and raw false give
        /// /api/streams/a%2Fb/Track/42/Content?raw=False. Stream binds the enum names and the bool
        /// back from these values.
        /// </summary>
        internal static string GetStreamUrl(string auth, BaseTypes itemType, string itemId, bool raw = false)
        {
            if (_streamUrlBaseTypes.Contains(itemType))
                return $"/api/streams/{Uri.EscapeDataString(auth)}/{Enum.GetName(itemType)}/{itemId}/{Enum.GetName(StreamTypes.Content)}?raw={raw}";

            throw new ArgumentOutOfRangeException(nameof(itemType), $"Il valore '{itemType}' non è ammissibile in questo contesto.");
        }

        /// <summary>
        /// Builds a PreviewImage URL for any type, including the album, artist and author types,
        /// for which Stream answers 404.
        /// </summary>
        internal static string GetPreviewImageUrl(string auth, BaseTypes itemType, string itemId)
        {
            return $"/api/streams/{Uri.EscapeDataString(auth)}/{Enum.GetName(itemType)}/{itemId}/{Enum.GetName(StreamTypes.PreviewImage)}";
        }

        /// <summary>
        /// The page number goes into the query, where Stream reads it.
        /// </summary>
        internal static string GetIssuePageUrl(string auth, string itemId, StreamTypes streamType, int pageNumber = 1)
        {
            if (_issuePageStreamTypes.Contains(streamType))
                return $"/api/streams/{Uri.EscapeDataString(auth)}/{Enum.GetName(BaseTypes.Issue)}/{itemId}/{Enum.GetName(streamType)}?pageNumber={pageNumber}";

            throw new ArgumentOutOfRangeException(nameof(streamType), $"Il valore '{streamType}' non è ammissibile in questo contesto.");
        }

        /// <summary>
        /// encodedRemoteUrl is inserted unchanged, so Proxy answers only when it equals a stored
        /// EncodedImageLink.
        /// </summary>
        internal static string GetProxyUrl(string auth, string encodedRemoteUrl)
        {
            return $"/api/streams/{Uri.EscapeDataString(auth)}/proxy/{encodedRemoteUrl}";
        }
        #endregion
    }
}
