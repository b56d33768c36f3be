using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeVio.APIServices;

/// <summary>
/// Represents a response containing a list of printers, including the total count and serial records.
/// </summary>
public record PrinterResponseList
{
    /// <summary>
    /// Gets or sets the total count of printers in the list.
    /// </summary>
    public int Total { get; set; }
    /// <summary>
    /// Gets or sets the list of printer serial records.
    /// </summary>
    public PrinterSerialRecord[] records { get; set; }
}
