using System.Text.Json.Serialization;

namespace ElmeVio.APIServices
{
    /// <summary>
    /// A record to store a token after calling the SuiteCRM   API.
    /// You don't have to serialize it into record form or keep
    /// it after the token expires which is quicker.
    /// </summary>
    internal record SugarTokenResponse
    {
        /// <summary>
        /// Every member is required, so deserialization throws unless all five keys are present in
        /// the reply.
        /// </summary>
        [JsonPropertyName("token_type")]
        public required string TokenType { get; init; }
        /// <summary>
        /// Expiry values are plain integer counts as sent by the service; no absolute expiry time
        /// is stored here.
        /// </summary>
        [JsonPropertyName("expires_in")]
        public required int ExpiresIn { get; init; }
        [JsonPropertyName("access_token")]
        public required string AccessToken { get; init; }
        [JsonPropertyName("refresh_token")]
        public required string RefreshToken { get; init; }
        [JsonPropertyName("refresh_expires_in")]
        public required int RefreshExpiresIn { get; init; }
    }
}
