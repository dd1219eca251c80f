/*
 * The JSON envelope of a token reply, with the token data under "result".
 */
using System.Text.Json.Serialization;

namespace Alessandria.Models.Anobii
{
    internal class TokenResponse
    {
        [JsonPropertyName("result")]
        public TokenResult Result { get; set; }
    }
}
