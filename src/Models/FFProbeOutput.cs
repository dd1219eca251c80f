/*
 * Plain classes whose property names match the ffprobe JSON keys exactly, so a serializer can bind
 * them without attributes. When a key is absent, streams, format and disposition keep their
 * non-null initial values.
 */
namespace Alessandria.Models
{
    /// <summary>
    /// The JSON printed by "ffprobe -print_format json -show_format -show_streams", with its own
    /// snake_case names.
    /// </summary>
    public class FFProbeOutput
    {
        public List<FFProbeStream> streams { get; set; } = [];
        public FFProbeFormat format { get; set; } = new();
    }

    public class FFProbeStream
    {
        public string codec_type { get; set; }
        public string codec_name { get; set; }
        public int? width { get; set; }
        public int? height { get; set; }
        public FFProbeDisposition disposition { get; set; } = new();
    }

    public class FFProbeDisposition
    {
        /// <summary>
        /// The @ prefix lets the C# keyword default be used as the property name.
        /// </summary>
        public int @default { get; set; }
    }

    public class FFProbeFormat
    {
        public string format_name { get; set; }
        public string duration { get; set; }
        public string bit_rate { get; set; }
        public FFProbeTags tags { get; set; }
    }

    public class FFProbeTags
    {
        public string comment { get; set; }
    }
}
