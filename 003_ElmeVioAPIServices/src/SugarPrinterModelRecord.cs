/*
 * Describes one printer model read from JSON, binding the list-valued keys to string arrays and
 * dpi_printing_c to a bool.
 */
using System.Text.Json.Serialization;

namespace ElmeVio.APIServices
{
    /// <summary>
    /// A SuiteCRM overload of a printer model record
    /// </summary>
    public record SugarPrinterModelRecord : ISugarPrinterModelRecord
    {
        /// <summary>
        /// Strings start empty and the dpi flag false, but the three arrays stay null, so a
        /// response without those keys leaves them null.
        /// </summary>
        public SugarPrinterModelRecord() 
        {
            PrinterID = string.Empty;
            PrinterName = string.Empty;
            DuplexPrinting = string.Empty;
            PrinterTitle = string.Empty;
            Dpi600Printing = false;
        }

        [JsonPropertyName("id")]
        public string PrinterID { get; set; }

        /// <summary>
        /// Record equality compares these arrays by reference, so two models with equal lists
        /// differ unless they share the array.
        /// </summary>
        [JsonPropertyName("connectivity_c")]
        public string[] Connections{ get; set; } = null!;

        [JsonPropertyName("name")]
        public string PrinterName { get; set; }

        [JsonPropertyName("printer_title_c")]
        public string PrinterTitle { get; set; }

        /// <summary>
        /// Duplex support arrives as a string, unlike the bool dpi flag.
        /// </summary>
        [JsonPropertyName("duplex_printing_c")]
        public string DuplexPrinting { get; set; }

        [JsonPropertyName("standard_feature_icons_c")]
        public string[] StandardFeatures { get; set; } = null!;

        [JsonPropertyName("optional_feature_icons_c")]
        public string[] OptionalFeatures { get; set; } = null!;

        [JsonPropertyName("dpi_printing_c")]
        public bool Dpi600Printing { get; set; }

    }

}
