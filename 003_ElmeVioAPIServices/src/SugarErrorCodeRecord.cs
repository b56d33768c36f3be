using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeVio.APIServices
{
    /// <summary>
    /// Represents an error code record with properties for identification and descriptive text.
    /// </summary>
    public record ErrorCodeRecord : IErrorCodeRecord
    {
        /// <summary>
        /// Gets or sets the major error code, representing a broad categorization of the error.
        /// </summary>
        [JsonPropertyName("major")]
        public int MajorCode { get; set; }
        /// <summary>
        /// Gets or sets the minor error code, representing a more specific categorization of the error.
        /// </summary>
        [JsonPropertyName("minor")]
        public int MinorCode { get; set; }
        /// <summary>
        /// Gets or sets a short descriptive text of the error.
        /// </summary>
        [JsonPropertyName("brief")]
        public string? BriefText { get; set; } = null;
        /// <summary>
        /// Gets or sets a detailed description of the error.
        /// </summary>
        [JsonPropertyName("description")]
        public string? Description { get; set; } = null;
        /// <summary>
        /// Gets or sets a suggested solution or remedy for resolving the error.
        /// </summary>
        [JsonPropertyName("solution")]
        public string? Solution { get; set; } = null;
        /// <summary>
        /// Gets a value indicating whether the error offers a cancel option.
        /// </summary>
        [JsonIgnore]
        public bool HasCancel => Cancel > 0;
        /// <summary>
        /// Gets a value indicating whether the error offers a retry option.
        /// </summary>
        [JsonIgnore]
        public bool HasRetry => Retry > 0;
        #region IErrorCodeRecord Properties
        /// <summary>
        /// Gets or sets a unique identifier for the error code.
        /// </summary>
        [JsonPropertyName("id")]
        public string? Id { get; set; } = null;
        /// <summary>
        /// Gets or sets a human-readable label or keyword for the error.
        /// </summary>
        [JsonPropertyName("name")]
        public string? Name { get; set; } = null;
        /// <summary>
        /// Gets or sets the cancel value for the error.
        /// </summary>
        [JsonPropertyName("cancel")]
        public int Cancel { get; set; }
        /// <summary>
        /// Gets or sets the retry value for the error.
        /// </summary>
        [JsonPropertyName("retry")]
        public int Retry { get; set; }
        /// <summary>
        /// Gets or sets the symbol name for the error.
        /// </summary>
        [JsonPropertyName("sym_name")]
        public string? SymbolName { get; set; } = null;
        /// <summary>
        /// Gets or sets display-ready text for the error to be shown on the LCD screen.
        /// </summary>
        [JsonPropertyName("lcd_text")]
        public string? LCDText { get; set; } = null;
        #endregion
    }

    /// <summary>
    /// Represents a response containing a list of error codes, total counts, and aggregated totals.
    /// </summary>
    public record ErrorCodeResponse
    {
        /// <summary>
        /// Gets or sets the total count of all error codes across pages or categories.
        /// </summary>
        [JsonPropertyName("AllTotal")]
        public int AllTotal { get; set; }
        /// <summary>
        /// Gets or sets the total count of error codes in the current response.
        /// </summary>
        [JsonPropertyName("Total")]
        public int Total { get; set; }
        /// <summary>
        /// Gets or sets the list of <see cref="ErrorCodeRecord"/>.
        /// </summary>
        [JsonPropertyName("records")]
        public ErrorCodeRecord[] ErrorCodeRecords { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorCodeResponse"/> class with default values.
        /// </summary>
        public ErrorCodeResponse()
        {
            // Start with an empty array so a response built in code, or read from JSON that has no
            // "records" member, can be enumerated without a null check. System.Text.Json calls
            // this constructor and then sets only the members present in the payload, so a missing
            // "records" keeps this empty array. An explicit "records": null still replaces it with
            // null. Total and AllTotal stay 0 in the same case, so an empty response reads as zero
            // records of zero. Total describes this page and AllTotal the whole set, so Total
            // should not exceed AllTotal, and Total should match the array length when the service
            // fills both. HasCancel and HasRetry are computed from Cancel and Retry and are never
            // serialized. Any value above zero turns an option on, so 1 and 5 both mean the option
            // is offered, while 0 or a negative value means it is not.
            ErrorCodeRecords = [];
        }
    }
}
