/*
 * Holds one printer serial lookup result deserialized with System.Text.Json, each property bound
 * to a JSON key through JsonPropertyName rather than its C# name. Warranty, shipping and status
 * values stay as raw strings with no parsing, while the registration count and the last three
 * flags arrive as integers. Being a record, two instances are equal when every property value
 * matches.
 */
using System.Text.Json.Serialization;

namespace ElmeVio.APIServices
{
    /// <summary>
    /// This is a record snippet of the GetSerial response
    /// used for data passing
    /// </summary>
    /// <remarks>
    /// No null warnings are present because all properties are assumed to be present in JSON response
    /// </remarks>
    public record PrinterSerialRecord : IPrinterSerialRecord
    {
        /// <summary>
        /// Warranty and shipping dates are kept as the raw JSON text, so any format check or
        /// comparison is left to the caller.
        /// </summary>
        [JsonPropertyName("warranty_start")]
        public string WarrantyStart { get; set; }
        [JsonPropertyName("warranty_end")]
        public string WarrantyEnd { get; set; }
        [JsonPropertyName("warranty_status")]
        public string WarrantyStatus { get; set; }
        [JsonPropertyName("class_id")]
        public string ClassId { get; set; }
        /// <summary>
        /// This key has a leading underscore, unlike the class_id and class_code keys around it.
        /// </summary>
        [JsonPropertyName("_class")]
        public string Class { get; set; }
        [JsonPropertyName("registrations")]
        public int Registrations { get; set; }
        [JsonPropertyName("id")]
        public string Id { get; set; }
        [JsonPropertyName("serial")]
        public string Serial { get; set; }
        [JsonPropertyName("status")]
        public string Status { get; set; }
        [JsonPropertyName("shipped_date")]
        public string ShippedDate { get; set; }
        [JsonPropertyName("product_desc")]
        public string ProductDesc { get; set; }
        [JsonPropertyName("class_code")]
        public string ClassCode { get; set; }
        [JsonPropertyName("product_id")]
        public string ProductId { get; set; }
        [JsonPropertyName("product_code")]
        public string ProductCode { get; set; }
        [JsonPropertyName("dealer_sap")]
        public string DealerSap { get; set; }
        [JsonPropertyName("dealer_id")]
        public string DealerId { get; set; }
        [JsonPropertyName("sub_dealer_id")]
        public string SubDealerId { get; set; }
        [JsonPropertyName("hostname")]
        public string Hostname { get; set; }
        [JsonPropertyName("holokote")]
        public int Holokote { get; set; }
        /// <summary>
        /// The Duo and Smart keys start with capitals, unlike the snake_case keys above, and the
        /// attributes keep that spelling.
        /// </summary>
        [JsonPropertyName("Duo")]
        public int Duo { get; set; }
        [JsonPropertyName("Smart")]
        public int Smart { get; set; }

    }
}
