/*
 * Base for playable file items. It carries a stream descriptor, URL templates for streams and
 * subtitles, and a flag that says whether the stream needs rescanning; Length comes from the
 * descriptor's duration in seconds, and progress is shown as a time span.
 */
using Alessandria.ContractResolvers;
using Alessandria.Helpers;
using System;

namespace Alessandria.Models.Context.BaseItems
{
  public abstract class ContentItemStreamable : ContentItem
  {
    /// <summary>
    /// string.Format fills only the numbered slots and leaves the literal [sessionCacheKey] text as
    /// it is.
    /// </summary>
    protected const string _streamUrlTemplate = "streams/[sessionCacheKey]/{0}/{1}/stream";
    protected const string _rawStreamUrlTemplate = "streams/[sessionCacheKey]/{0}/{1}/stream?raw=1";
    protected const string _subtitleUrlTemplate = "streams/[sessionCacheKey]/{0}/{1}/subtitles?index={2}";
    protected const string _rawSubtitleUrlTemplate = "streams/[sessionCacheKey]/{0}/{1}/subtitles?index={2}&raw=1";
    public virtual MediaStreamDescriptor StreamDescriptor { get; set; } = new MediaStreamDescriptor();
    [ResponseIgnore]
    public DateTimeOffset? LastStreamScan { get; set; }
    [ResponseIgnore, PersistIgnore]
    public bool ShouldScanStream
    {
      // Rescans when the stream was never scanned, when it was scanned before the last update, or
      // when the descriptor is null.
      get =>
          LastStreamScan == null
              ? true
              : LastStreamScan < LastUpdate
                  ? true
                  : StreamDescriptor == null;
    }
    [PersistIgnore]
    public string StreamUrl { get; set; }
    [PersistIgnore]
    public string RawStreamUrl { get; set; }
    public override string ProgressFormatted => TimeSpan.FromSeconds(Progress).ToString();
    /// <summary>
    /// Reads StreamDescriptor directly, so setting the descriptor to null makes Length throw.
    /// </summary>
    [PersistIgnore]
    public override long Length => StreamDescriptor.DurationSeconds;
  }
}
