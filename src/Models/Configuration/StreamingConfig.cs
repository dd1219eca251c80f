/*
 * Holds per-media streaming options; the two mode strings have no defaults here and start as null.
 */
namespace Alessandria.Models.Configuration
{
  public class StreamingConfig
  {
    public string StreamAnalysisMode { get; set; }
    public string StaticStreamConversionMode { get; set; }
    public bool SendChunked { get; set; }
  }
}
