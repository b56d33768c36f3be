namespace ElmeVio.APIServices
{
    // the module a search record belongs to
    public enum SearchRecordModuleType
    {
        /// <summary>
        /// Zero is the default, so a record whose module was never assigned reads as Unset.
        /// </summary>
        Unset = 0,
        KBase = 1,
        ErrorCode = 2,
    }
}
