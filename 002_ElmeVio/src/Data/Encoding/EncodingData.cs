/*
 * Holds the encoding section of a card document: a type, named tracks, manual text entries, and
 * validation results that exist only at runtime. ExtractFromJson parses a whole JSON string, finds
 * the "encoding" object, and deserializes only that part into this record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeVio.Data.Encoding
{
    public record EncodingData
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = Resources.Localizations.MagStripeISO;

        [JsonPropertyName("tracks")]
        public Dictionary<string, TrackData> Tracks { get; set; } = [];

        [JsonPropertyName("manualTextEntries")]
        public List<string> ManualTextEntries { get; set; } = [];

        /// <summary>
        /// JsonIgnore leaves the three validation members out of both writing and reading, so they
        /// always start as null or empty after deserialization.
        /// </summary>
        [JsonIgnore]
        public bool? ValidationSuccess { get; set; }

        [JsonIgnore]
        public string? ValidationMessage { get; set; }

        [JsonIgnore]
        public List<EncodingService.TrackValidationError> ValidationErrors { get; set; } = [];

        public static EncodingData ExtractFromJson(string json)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            // A missing "encoding", a value that is not an object, or an empty {} all return null
            // rather than a default instance.
            if (root.TryGetProperty("encoding", out JsonElement encodingElement) &&
                encodingElement.ValueKind == JsonValueKind.Object &&
                encodingElement.EnumerateObject().Any())
            {
                // GetRawText turns the element back into text, so the JsonPropertyName names are
                // matched.
                return JsonSerializer.Deserialize<EncodingData>(encodingElement.GetRawText());
            }

            return null;
        }
    }
}
