/*
 * The token payload, deserialized with System.Text.Json from snake_case fields: the access and
 * refresh tokens with their expiry times, and the token type. UserId is typed as object, so it
 * receives a JsonElement whatever JSON type arrives.
 */
using System.Text.Json.Serialization;

namespace Alessandria.Models.Anobii
{
    internal class TokenResult
    {
        [JsonPropertyName("token")]
        public string Token { get; set; }

        [JsonPropertyName("token_expires_at")]
        public DateTime TokenExpiresAt { get; set; }

        [JsonPropertyName("token_type")]
        public string TokenType { get; set; }

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonPropertyName("refresh_token_expires_at")]
        public DateTime RefreshTokenExpiresAt { get; set; }

        [JsonPropertyName("user_id")]
        public object UserId { get; set; }
    }
}
