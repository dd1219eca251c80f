/*
 * Deserialization shapes for the TMDB movie search reply, read with System.Text.Json; the
 * lower-case and snake_case property names match the JSON keys as sent. Only the release date
 * needs a converter, so that an empty or malformed date becomes null instead of failing the whole
 * reply.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alessandria.Models
{
    /// <summary>
    /// Answer of the TMDB movie search.
    /// </summary>
    public class TMDBResponse
    {
        public List<TMDBMovieResult> results { get; set; } = [];
    }

    public class TMDBMovieResult
    {
        public int id { get; set; }
        public string title { get; set; }
        public string poster_path { get; set; }
        /// <summary>
        /// TMDB sends "" for an unknown date.
        /// </summary>
        [JsonConverter(typeof(EmptyAsNullDateTimeConverter))]
        public DateTime? release_date { get; set; }
    }

    public class EmptyAsNullDateTimeConverter : JsonConverter<DateTime?>
    {
        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Only a string token that parses under the invariant culture yields a date. For
            // example, "2019-05-24" gives that date, while "", "n/a" or a number token all give
            // null.
            return reader.TokenType == JsonTokenType.String && DateTime.TryParse(reader.GetString(), System.Globalization.CultureInfo.InvariantCulture, out var date) ? date : null;
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            if (value.HasValue) writer.WriteStringValue(value.Value);
            else writer.WriteNullValue();
        }
    }
}
