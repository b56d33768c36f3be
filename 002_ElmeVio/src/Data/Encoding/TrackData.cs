/*
 * One track of the encoding, stored under a key of EncodingData.Tracks: its titles and a template
 * string.
 */
using System.Text.Json.Serialization;

namespace ElmeVio.Data.Encoding
{
    public record TrackData
    {
        [JsonPropertyName("titles")]
        public List<string> Titles { get; set; } = [];

        [JsonPropertyName("template")]
        public string Template { get; set; } = string.Empty;
    }
}
