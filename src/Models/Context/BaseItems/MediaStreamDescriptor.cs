/*
 * Describes a media file's probed stream properties and derives from them its kind, a resolution
 * tier, whether it can be streamed as is, and the formatted sizes and bit rate. ContainerType
 * passes an empty file path and the Container string to BaseLibrary's video and audio checks, and
 * CanStream depends on the kind it returns.
 */
using Alessandria.ContractResolvers;
using Alessandria.Helpers;
using Alessandria.Services.Libraries;

namespace Alessandria.Models.Context.BaseItems
{
  public class MediaStreamDescriptor
  {
    [PersistIgnore]
    public ContainerTypes ContainerType
    {
      get
      {
        // Video is tested first, so a container that both checks accept counts as video.
        if (BaseLibrary.IsVideo(string.Empty, this.Container))
          return ContainerTypes.Video;
        if (BaseLibrary.IsAudio(string.Empty, this.Container))
          return ContainerTypes.Audio;

        return ContainerTypes.Unknown;
      }
    }
    public int DurationSeconds { get; set; }
    public string VideoCodec { get; set; }
    public int VideoWidth { get; set; }
    public int VideoHeight { get; set; }
    [PersistIgnore]
    public VideoResolutions VideoResolution
    {
      get
      {
        // A tier is reached when either the height or the width exceeds its bound; for example,
        // 3840x1600 has a height above 1080 and so gives FourK, while 1280x800 has a height above
        // 720 and so gives FHD.
        if (VideoHeight > 2160 || VideoWidth > 3840)
          return VideoResolutions.EightK;
        else if (VideoHeight > 1080 || VideoWidth > 1980)
          return VideoResolutions.FourK;
        else if (VideoHeight > 720 || VideoWidth > 1280)
          return VideoResolutions.FHD;
        else if (VideoHeight > 576 || VideoWidth > 720)
          return VideoResolutions.HD;
        else
          return VideoResolutions.SD;
      }
    }
    public string AudioCodec { get; set; }
    public string Container { get; set; }
    /// <summary>
    /// Can be played without further codecs
    /// </summary>
    [PersistIgnore]
    public bool CanStream
    {
      get
      {
        switch (this.ContainerType)
        {
          case ContainerTypes.Video:
            // Video requires AAC audio, H.264 video, commas on both sides of mp4 in Container, and
            // fragmentation; "mov,mp4,m4a" passes but a bare "mp4" does not.
            return this.AudioCodec == "aac" && this.VideoCodec == "h264" && this.Container.Contains(",mp4,") && this.IsFragmented;
          case ContainerTypes.Audio:
            // Audio passes only for mp3 audio in a container named exactly "mp3".
            return this.AudioCodec == "mp3" && this.Container == "mp3";
          default:
            return false;
        }
      }
    }
    public long OriginalFileSize { get; set; }
    [PersistIgnore]
    public string OriginalFileSizeFormatted
    {
      get => FileHelpers.FormatBytes(this.OriginalFileSize);
    }
    public long ConvertedForStreamingFileSize { get; set; }
    public int BitRate { get; set; }
    [PersistIgnore]
    public string BitRateFormatted
    {
      // The bit rate goes to the byte formatter and gets "/s" appended, so the unit shown is
      // whatever FormatBytes prints.
      get => FileHelpers.FormatBytes(this.BitRate) + "/s";
    }
    public bool IsFragmented { get; set; }

    [PersistIgnore]
    public string Descriptive01 => VideoResolution.ToString() + " / " + AudioCodec + " @ " + BitRateFormatted;
  }
}
