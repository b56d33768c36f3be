/*
 * Holds one page of search hits plus the next offset; Records starts empty, not null, when the
 * JSON omits it.
 */
using System.Text.Json.Serialization;

namespace ElmeVio.APIServices
{
    public class SearchResponse : ISearchResponse
    {
        public SearchResponse()
        {
            Records = new SearchRecord[0];
        }
        [JsonPropertyName("next_offset")]
        public int NextOffset { get; set; }
        [JsonPropertyName("records")]
        public SearchRecord[] Records { get; set; }
    }
}
