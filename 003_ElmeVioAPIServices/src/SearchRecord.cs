/*
 * Maps one search hit from a JSON response, keeping the raw name and module string as read and
 * deriving a display name and a module type from them on each read. The derived properties have no
 * setter, so deserialization never fills them.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace ElmeVio.APIServices
{
    public class SearchRecord : ISearchRecord
    {
        [JsonPropertyName("id")]
        public string RecordID { get; set; } = string.Empty;
        [JsonPropertyName("name")]
        public string RawRecordName { get; set; } = string.Empty;
        public string RecordName
        {
            get
            {
                return CleanRecordName();
            }
        }
        [JsonPropertyName("_module")]
        public string ModuleAsString { get; set; } = string.Empty;
        public SearchRecordModuleType Module
        {
            get
            {
                return StringToModuleEnum();
            }
        }
        [JsonPropertyName("permalink_c")]
        public string Permalink { get; set; } = string.Empty;
        [JsonPropertyName("major")]
        public int MajorErrorCode { get; set; }
        [JsonPropertyName("minor")]
        public int MinorErrorCode { get; set; }
        private SearchRecordModuleType StringToModuleEnum()
        {
            switch (ModuleAsString)
            {
                // Only these two exact strings map to a module type; any other value, including an
                // empty one, gives Unset.
                case "pec_Printer_Error_Codes":
                    return SearchRecordModuleType.ErrorCode;
                case "KBContents":
                    return SearchRecordModuleType.KBase;
                default:
                    return SearchRecordModuleType.Unset;
            }
        }
        private string CleanRecordName()
        {
            if (string.IsNullOrWhiteSpace(RawRecordName))
            {
                return string.Empty;
            }
            // The lazy pattern removes each shortest '<...>' span, so "<b>Fuser</b> jam" becomes
            // "Fuser jam"; a '<' with no closing '>' stays.
            return Regex.Replace(RawRecordName, "<.*?>", string.Empty);
        }
    }
}
