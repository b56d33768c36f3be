using System.Text.Json.Serialization;

namespace ElmeVio.APIServices
{
    /// <summary>
    /// Deserialized with System.Text.Json, so only the "success" and "token" JSON names bind to
    /// these properties.
    /// </summary>
    internal record HKTokenResponse
    {
        /// <summary>
        /// Gets the success auth flag
        /// </summary>
        [JsonPropertyName("success")]
        public bool Success { get; init; }

        /// <summary>
        /// Gets the token to use for authorization in API calls
        /// </summary>
        [JsonPropertyName("token")]
        public string? Token { get; init; }
    }
}
