using Alessandria.Helpers;
using Alessandria.Models.Context.BaseItems;
using Alessandria.Services;

namespace Alessandria.ActionResults
{
    /// <summary>
    /// Writes the content's media to the response, re-encoding it on the fly through the conversion
    /// service.
    /// </summary>
    class StreamableContentResult : IResult
    {
        readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        readonly ContentItemStreamable _content;
        private readonly MediaConversionService _mediaConversionService;

        public StreamableContentResult(ContentItemStreamable content, MediaConversionService mediaConversionService)
        {
            this._content = content;
            this._mediaConversionService = mediaConversionService;
        }

        public async Task ExecuteAsync(HttpContext httpctx)
        {
            // When the source cannot be streamed as it is, the advertised name gets the extension
            // of the encoded output, e.g. "song.flac" becomes "song.mp3" and "film.mkv" "film.mp4".
            string expectedFileName = _content.StreamDescriptor.CanStream ? Path.GetFileName(_content.FullPath) : Path.ChangeExtension(Path.GetFileName(_content.FullPath), _content.StreamDescriptor.ContainerType == ContainerTypes.Video ? ".mp4" : ".mp3");
            FileHelpers.TryGetContentType(expectedFileName, out string contentType);

            // Headers must be set before the first body write, because ASP.NET Core sends them as
            // soon as the body starts.
            // The name is quoted and escaped, with its UTF-8 form in filename*.
            var contentDisposition = new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue("inline");
            contentDisposition.SetHttpFileName(expectedFileName);
            httpctx.Response.Headers.Append("Content-disposition", contentDisposition.ToString());
            httpctx.Response.StatusCode = StatusCodes.Status200OK;
            httpctx.Response.ContentType = contentType ?? "application/octet-stream";
            // The output is produced as it is encoded, so its length is unknown and byte ranges
            // cannot be served.
            httpctx.Response.Headers.Append("Accept-Ranges", "none");

            try
            {
                _log.Info(_content.FullPath + " can't stream; enconding.");

                httpctx.Response.StatusCode = StatusCodes.Status200OK;

                // The encoder writes straight into the response body. The call is synchronous, so
                // the request thread stays blocked until encoding finishes.
                this._mediaConversionService.EncodeForStreaming(this._content.FullPath, this._content.StreamDescriptor, httpctx.Response.Body);
                await httpctx.Response.Body.FlushAsync();
                httpctx.Response.Body.Close();
            }
            catch (Exception e)
            {
                _log.Info(e);
                try
                {
                    httpctx.Response.Body.Close();
                }
                catch (Exception x)
                {
                    _log.Error(x);
                }
            }

        }
    }
}
