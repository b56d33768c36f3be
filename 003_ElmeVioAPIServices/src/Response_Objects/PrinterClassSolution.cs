using ElmeVio.APIServices.Interfaces;
using ElmeVio.APIServices.Utilities;
using System.Text.Json.Serialization;

namespace ElmeVio.APIServices.Response_Objects
{
    /// <summary>
    /// Shape for one JSON entry of a printer-class solution list; only the id binds.
    /// </summary>
    public class PrinterClassSolution
    {
        /// <summary>
        /// Gets the ID of the solution this represents.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;
    }
}
