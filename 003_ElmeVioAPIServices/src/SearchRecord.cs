using System.Text.RegularExpressions;
using C = System.Text.Json.Serialization.JsonPropertyNameAttribute;

namespace ElmeVio.APIServices
{
    public class SearchRecord : ISearchRecord
    {
        [C("id")]
        public string RecordID { get; set; } = string.Empty;
        [C("name")]
        public string RawRecordName { get; set; } = string.Empty;
        /// <summary>
        /// Computed on every read from RawRecordName and not serialized back under "name", so
        /// changes to the raw name show up immediately.
        /// </summary>
        public string RecordName
        {
            get
            {
                return CleanRecordName();
            }
        }
        [C("_module")]
        public string ModuleAsString { get; set; } = string.Empty;
        public SearchRecordModuleType Module
        {
            get
            {
                return StringToModuleEnum();
            }
        }
        [C("permalink_c")]
        public string Permalink { get; set; } = string.Empty;
        [C("major")]
        public int MajorErrorCode { get; set; }
        [C("minor")]
        public int MinorErrorCode { get; set; }
        /// <summary>
        /// Only these two module strings are recognised, matched case-sensitively; any other or
        /// empty value yields Unset.
        /// </summary>
        private SearchRecordModuleType StringToModuleEnum()
        {
            switch (ModuleAsString)
            {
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
            // The lazy pattern removes each tag separately, so "<b>Jam</b> fix" becomes "Jam fix";
            // a lone "<" with no closing ">" is left in place.
            return Regex.Replace(RawRecordName, "<.*?>", string.Empty);
        }
    }
}
