/*
 * Writes subtitle text to the HTTP response as an inline file, either as SRT plain text or
 * converted to WebVTT. The constructor stores the text and a format, which defaults to VTT.
 * ExecuteResult picks the content type and file name for that format, adds the headers, and then
 * copies the text to the body as UTF-8. Any failure is logged and rethrown.
 */
using Microsoft.AspNetCore.Mvc;
using System.Net.Mime;
using System.Text;

namespace Alessandria.ActionResults
{
    public class SubtitleStreamActionResult : ActionResult
    {
        readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Not readonly, because the VTT case replaces it with the converted text.
        /// </summary>
        string _subtitleContent;
        readonly SubtitleFormats _format;

        public SubtitleStreamActionResult(string subtitleContent, SubtitleFormats format = SubtitleFormats.VTT)
        {
            this._subtitleContent = subtitleContent;
            this._format = format;
        }
        public override void ExecuteResult(ActionContext context)
        {
            var response = context.HttpContext.Response;
            var contentDisposition = new ContentDisposition
            {
                Inline = true
            };
            
            try
            {
                switch (_format)
                {
                    case SubtitleFormats.SRT:
                        response.ContentType = "text/plain";
                        contentDisposition.FileName = "subtitle.srt";
                        break;
                    case SubtitleFormats.VTT:
                        _subtitleContent = Helpers.SubtitlesHelper.SrtToWebVTT(_subtitleContent);
                        response.ContentType = "text/vtt";
                        contentDisposition.FileName = "subtitle.vtt";
                        break;
                }

                // Headers are appended before the body copy, because writing the body sends them.
                response.Headers.Append("Content-Disposition", contentDisposition.ToString());
                response.Headers.Append("X-Content-Type-Options", "nosniff");

                // Encoding.UTF8.GetBytes never adds a byte-order mark, so the body holds only the
                // subtitle bytes.
                using var reader = new MemoryStream(Encoding.UTF8.GetBytes(_subtitleContent));
                reader.CopyTo(response.Body);
            }
            catch (Exception e)
            {
                _log.Error(e);
                // The bare throw keeps the original stack trace after logging.
                throw;
            }
        }
    }
    public enum SubtitleFormats
    {
        SRT,
        VTT
    }
}
