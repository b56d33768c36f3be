/*
 * Describes one consumable product read from JSON, mapping keys such as film_type_c onto plainer
 * property names.
 */
using System.Text.Json.Serialization;

namespace ElmeVio.APIServices
{
    public class SugarConsumableRecord : ISugarConsumableRecord
    {
        /// <summary>
        /// Every string starts empty, so a key missing from the JSON leaves an empty string rather
        /// than null.
        /// </summary>
        public SugarConsumableRecord() 
        { 
            Id = string.Empty;
            Name = string.Empty;
            ProductCode = string.Empty;
            FilmType = string.Empty;
            PartType = string.Empty;
            ImageGUID = string.Empty;
        }

        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("productcode")]
        public string ProductCode { get; set; } 
        [JsonPropertyName("film_type_c")]
        public string FilmType { get; set; }
        [JsonPropertyName("part_type_c")]
        public string PartType { get; set; }
        /// <summary>
        /// Keeps the product_image_c value as given; no image is fetched or checked here.
        /// </summary>
        [JsonPropertyName("product_image_c")]
        public string ImageGUID { get; set; }

    }
}
