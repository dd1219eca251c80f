/*
 * Inspects media files with ffprobe and converts them for streaming by piping them through ffmpeg.
 * Analyze reads container, codecs, size, dimensions, bit rate and duration from ffprobe's JSON.
 * When the descriptor's CanStream is false, StreamAnalysisMode decides between a full encode into
 * Stream.Null to measure the converted size, or recording 0. EncodeForStreaming writes the source
 * to ffmpeg's standard input while ffmpeg writes to the caller's stream, then stores the output
 * length on the descriptor.
 */
using Alessandria.Helpers;
using Alessandria.Models.Context.BaseItems;
using NLog;
using System.Globalization;
using System.IO;
using System;
using Alessandria.Models;
using Newtonsoft.Json;
using Microsoft.Extensions.Configuration;

namespace Alessandria.Services;

public class MediaConversionService
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();
    private readonly ConfigurationService _configurationService;
    /// <summary>
    /// Audio becomes 192 kbit/s MP3 with any video dropped. {0} is the input format, input comes
    /// from standard input and output goes to standard output.
    /// </summary>
    private const string _audioConvertArgumentsTemplate = @" -stdin -y -loglevel info -f {0} -i ""-"" -f mp3 -vn -acodec libmp3lame -ab 192k ""-""";
    /// <summary>
    /// Video becomes MP4 with frag_keyframe+empty_moov, so it can be written to a pipe that cannot
    /// seek. {1} and {2} are the audio and video codec choices.
    /// </summary>
    private const string _videoConvertArgumentsTemplate = @" -stdin -y -loglevel info -init_hw_device qsv:hw -f {0} -i ""-"" -f mp4 -acodec {1} -vcodec {2} -movflags frag_keyframe+empty_moov -metadata comment=""frag_keyframe+empty_moov"" ""-""";

    public MediaConversionService(ConfigurationService configurationService)
    {
        _configurationService = configurationService;
    }

    /// <summary>
    /// ffprobe runs once, and its raw JSON is also written to outputFilePath when one is given. In
    /// "full" mode, a file that cannot stream is encoded completely just to learn its converted
    /// size.
    /// </summary>
    public MediaStreamDescriptor Analyze(string filePath, string? outputFilePath = null)
    {
        string fileName = Path.GetFileName(filePath);

        MediaStreamDescriptor streamDescriptor = new();

        _log.Info($"{fileName} file analysis first pass: ffprobe");

        ExternalProgramsHelper ffprobeHelper = new()
        {
            ProgramName = @"ffprobe.exe",
            Arguments = $@"-print_format json -show_format -show_streams ""{filePath}""",
            EnableStdInWrite = false
        };

        var ffprobeOutput = ffprobeHelper.Execute();
        if (!string.IsNullOrEmpty(outputFilePath))
        {
            File.WriteAllText(outputFilePath, ffprobeOutput);
        }
        var ffProbeOutputObject = JsonConvert.DeserializeObject<FFProbeOutput>(ffprobeOutput)!;

        // Prefers the stream flagged default, then one flagged 0. With no video stream, the codec
        // is null and width and height become 0.
        var stream = ffProbeOutputObject.streams.FirstOrDefault(o => o.codec_type == "video" && o.disposition.@default == 1) ??
                        ffProbeOutputObject.streams.FirstOrDefault(o => o.codec_type == "video" && o.disposition.@default == 0);

        var audioStream = ffProbeOutputObject.streams.FirstOrDefault(o => o.codec_type == "audio" && o.disposition.@default == 1) ??
                        ffProbeOutputObject.streams.FirstOrDefault(o => o.codec_type == "audio" && o.disposition.@default == 0);

        streamDescriptor.AudioCodec = audioStream?.codec_name;
        streamDescriptor.VideoCodec = stream?.codec_name;
        streamDescriptor.VideoWidth = Convert.ToInt32(stream?.width);
        streamDescriptor.VideoHeight = Convert.ToInt32(stream?.height);
        streamDescriptor.Container = ffProbeOutputObject.format.format_name;
        streamDescriptor.OriginalFileSize = new FileInfo(filePath).Length;
        // Files this service produced are recognized by the comment tag that the video template
        // writes.
        streamDescriptor.IsFragmented = ffProbeOutputObject.format.tags is not null && ffProbeOutputObject.format.tags.comment == "frag_keyframe+empty_moov";
        streamDescriptor.BitRate = Convert.ToInt32(ffProbeOutputObject.format.bit_rate);

        if (!string.IsNullOrEmpty(ffProbeOutputObject.format.duration))
        {
            // Parsed with the invariant culture so the decimal point works under any locale, then
            // rounded, so "123.6" becomes 124 seconds.
            streamDescriptor.DurationSeconds = Convert.ToInt32(double.Parse(ffProbeOutputObject.format.duration,
                                                                            NumberStyles.AllowDecimalPoint,
                                                                            CultureInfo.InvariantCulture));
        }

        _log.Info($"Got container, codec and duration informations for {fileName}");

        _log.Info($"StreamAnalysisMode is {_configurationService.Configuration.VideoStreaming.StreamAnalysisMode}, ContainerType is{streamDescriptor.ContainerType}");

        switch (streamDescriptor.ContainerType)
        {
            case ContainerTypes.Video:
                if (!streamDescriptor.CanStream)
                {
                    if (_configurationService.Configuration.VideoStreaming.StreamAnalysisMode == "full")
                    {
                        _log.Info($"{fileName} can't stream or is not fragmented; simulating enconding.");
                        EncodeForStreaming(filePath, ref streamDescriptor, Stream.Null);
                    }
                    else
                    {
                        streamDescriptor.ConvertedForStreamingFileSize = 0;
                    }

                }
                else
                {
                    // A streamable file is served as it is, so its converted size equals its
                    // original size.
                    streamDescriptor.ConvertedForStreamingFileSize = streamDescriptor.OriginalFileSize;
                }
                break;

            case ContainerTypes.Audio:
                if (!streamDescriptor.CanStream)
                {
                    if (_configurationService.Configuration.AudioStreaming.StreamAnalysisMode == "full")
                    {
                        _log.Info($"{fileName} can't stream or is not fragmented; simulating enconding.");
                        EncodeForStreaming(filePath, ref streamDescriptor, Stream.Null);
                    }
                    else
                    {
                        streamDescriptor.ConvertedForStreamingFileSize = 0;
                    }
                }
                else
                {
                    streamDescriptor.ConvertedForStreamingFileSize = streamDescriptor.OriginalFileSize;
                }
                break;

            case ContainerTypes.Unknown:
                _log.Info($"{fileName} has an unknown container type.");
                break;
        }

        _log.Info($"{fileName} analysis successful");

        return streamDescriptor;

    }

    /// <summary>
    /// fragmentOnly makes both codecs copy, so the file is only remuxed into fragmented MP4.
    /// </summary>
    public void EncodeForStreaming(string filePath, MediaStreamDescriptor streamDescriptor, Stream outputStream, bool fragmentOnly = false)
    {
        EncodeForStreaming(filePath, ref streamDescriptor, outputStream, fragmentOnly);
    }

    private static void EncodeForStreaming(string filePath, ref MediaStreamDescriptor streamDescriptor, Stream outputStream, bool fragmentOnly = false)
    {
        string fileName = Path.GetFileName(filePath);

        _log.Info($"Encoding {fileName} for streaming.");

        using Stream fileStream = File.OpenRead(filePath);

        const int bufferSize = 1024;
        byte[] buffer = new byte[bufferSize];
        int bytesReadFromFile;

        string arguments = string.Empty;

        switch (streamDescriptor.ContainerType)
        {
            case ContainerTypes.Audio:
                arguments = string.Format(_audioConvertArgumentsTemplate,
                                            streamDescriptor.Container);
                break;

            case ContainerTypes.Video:
                // An input already in aac or h264 is copied, and otherwise re-encoded to aac or
                // QSV h264. For example, h264 video with ac3 audio gets '-acodec aac -vcodec
                // copy'.
                arguments = string.Format(_videoConvertArgumentsTemplate,
                                            streamDescriptor.Container,
                                            (streamDescriptor.AudioCodec == "aac" | fragmentOnly) ? "copy" : "aac",
                                            (streamDescriptor.VideoCodec == "h264" | fragmentOnly) ? "copy" : "h264_qsv");
                break;

            // Unknown containers return before ffmpeg starts, leaving
            // ConvertedForStreamingFileSize as it was.
            default:
                return;
        }

        _log.Info($"{fileName} will be encoded with the following parameters: {arguments}");

        ExternalProgramsHelper eprogHelper = new()
        {
            ProgramName = @"ffmpeg.exe",
            Arguments = arguments,
            EnableStdInWrite = true,
        };

        _log.Info($"External program helper created, proceeding");
        try
        {
            eprogHelper.Start(outputStream);

            // Feeds the file 1024 bytes at a time until end of file or until the output stream
            // stops being writable. Output is flushed after each chunk so data reaches the caller
            // while encoding runs.
            while (outputStream.CanWrite && (bytesReadFromFile = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                eprogHelper.WriteToStdIn(buffer, 0, bytesReadFromFile);
                outputStream.Flush();             
            }

            eprogHelper.Stop(1000);

            // The length is read after Stop, so it counts the output up to the encoder's end.
            streamDescriptor.ConvertedForStreamingFileSize = eprogHelper.StdOutLength;

            _log.Info($"Done encoding {fileName}");
        }
        catch (Exception ex)
        {
            // The process is stopped here too, and the exception is logged but never reaches the
            // caller. The converted size is then not updated.
            eprogHelper.Stop(1000);
            _log.Error(ex);
        }
    }
}
