/*
 * Bridges System.Text.Json's JsonElement and Newtonsoft. Reading loads the incoming token and
 * reparses its compact text, and writing emits the element's raw JSON unchanged.
 */
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alessandria.ContractResolvers
{
    /// <summary>
    /// Lets [FromBody] JsonElement bind through the Newtonsoft input formatter.
    /// </summary>
    public class JsonElementConverter : Newtonsoft.Json.JsonConverter<JsonElement>
    {
        public override JsonElement ReadJson(JsonReader reader, Type objectType, JsonElement existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            using var document = JsonDocument.Parse(JToken.Load(reader).ToString(Formatting.None));
            // Clone detaches the element from the document, whose pooled memory the using
            // statement releases on return.
            return document.RootElement.Clone();
        }

        public override void WriteJson(JsonWriter writer, JsonElement value, Newtonsoft.Json.JsonSerializer serializer)
        {
            writer.WriteRawValue(value.GetRawText());
        }
    }
}
