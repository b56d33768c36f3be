using C = System.Text.Json.Serialization.JsonPropertyNameAttribute;

namespace ElmeVio.APIServices
{
    public class SearchResponse : ISearchResponse
    {
        public SearchResponse()
        {
            // Starts with an empty array so a reply without "records" still gives a loop-safe,
            // non-null collection.
            Records = new SearchRecord[0];
        }
        [C("next_offset")]
        public int NextOffset { get; set; }
        [C("records")]
        public SearchRecord[] Records { get; set; }
    }
}
