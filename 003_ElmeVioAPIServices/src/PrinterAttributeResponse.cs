using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeVio.APIServices;

/// <summary>
/// Represents a printer attribute response containing printer model information and consumable details.
/// </summary>
public record PrinterAttributeResponse
{
    /// <summary>
    /// Gets or sets the printer model record, containing information about the printer's model and specifications.
    /// </summary>
    [JsonPropertyName("class_attributes")]
    public SugarPrinterModelRecord PrinterModelRecord { get; set; }
    /// <summary>
    /// Gets or sets the array of consumable records, representing the consumables associated with the printer.
    /// </summary>
    [JsonPropertyName("consumables")]
    public SugarConsumableRecord[] ConsumableRecords { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="PrinterAttributeResponse"/> class with default values.
    /// </summary>
    public PrinterAttributeResponse()
    {
        // Create an empty model record so that callers can read model fields without checking for
        // null when "class_attributes" is missing from the JSON. An explicit null in the payload
        // still overwrites it.
        PrinterModelRecord = new();
    }
}
