namespace ElmeVio.APIServices
{
    // revised view of the Sugar search API
    public interface ISearchRecord
    {
        /// <summary>
        /// ID and Permalink are settable so they can be filled after construction.
        /// </summary>
        string RecordID { get; set; }
        string RecordName { get; }
        string Permalink { get; set; }

        int MajorErrorCode { get; set; }
        int MinorErrorCode { get; set; }

        SearchRecordModuleType Module { get; }
    }

    // extends the concept of the search records to be more applicable to the HUB
    // usage, replacing the previous singular "response record" concept that unifies search results
    // into a generic object.
    public interface ISearchResponse
    {
        int NextOffset { get; set; }
        /// <summary>
        /// Holds the concrete SearchRecord type rather than ISearchRecord.
        /// </summary>
        SearchRecord[] Records { get; set; }
    }
}
