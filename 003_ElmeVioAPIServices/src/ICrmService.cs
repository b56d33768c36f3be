namespace ElmeVio.APIServices
{
    /// <summary>
    /// Provides the base API methods for interacting with the Sugar REST API
    /// </summary>
    public interface ICrmService
    {
        /// <summary>
        /// Raised when the Sugar instance has completed initialization
        /// </summary>
        event EventHandler InitializationComplete;

        /// <summary>
        /// Checks if the Sugar instance has been initialized (authenticated)
        /// </summary>
        /// <returns></returns>
        bool CheckInitialization();

        /// <summary>
        /// Gets printer records using an array of serial numbers
        /// </summary>
        /// <param name="theSerialNumbers">Serial numbers</param>
        /// <returns>IPrinterSerialRecord list</returns>
        public Task<List<IPrinterSerialRecord>> SerialCheckRequest(string[] theSerialNumbers);

        /// <summary>
        /// Gets a printer record using a single serial number
        /// </summary>
        /// <param name="theSerialNumber">Serial number</param>
        /// <returns>IPrinterSerialRecord</returns>
        public Task<IPrinterSerialRecord> SerialCheckRequest(string theSerialNumber);

        /// <summary>
        /// Gets error code data from a POST method operation call
        /// </summary>
        /// <param name="majorError">The printer's major error code</param>
        /// <param name="minorError">The printer's minor error code</param>
        /// <param name="serialNumber">The printer's Serial number (Printer ID)</param>
        /// <returns>An array of IErrorCodeRecords</returns>
        Task<IErrorCodeRecord> ErrorCodeRequest(int majorError, int minorError, string serialNumber);

        /// <summary>
        /// Gets the base printer model and consumables data from a POST method operation call
        /// </summary>
        /// <param name="printerId"></param>
        /// <returns></returns>
        Task<Tuple<ISugarPrinterModelRecord, ISugarConsumableRecord[]>> PrinterRecordRequest(string printerId);

        /// <summary>
        /// Gets the solution IDs that are related to a printer class.
        /// </summary>
        /// <param name="printerClassId">The printer class to search against</param>
        /// <returns>A list of solution IDs matching a given printer class (string if KBase)</returns>
        Task<List<string>> PrinterClassSolutionsRequest_KBase(string printerClassId);

        /// <summary>
        /// Gets the error code IDs that are related to a printer class.
        /// </summary>
        /// <param name="printerClassId">The printer class to search against</param>
        /// <returns>A list of error code IDs matching a given printer class (int if ErrorCode)</returns>
        Task<List<string>> PrinterClassSolutionsRequest_PEC(string printerClassId);

        /// <summary>
        /// Submits a keyword search request for the given search term against the KBase database.
        /// </summary>
        /// <param name="searchTerm">The parameterless search term to keyword search upon</param>
        /// <param name="offset">The page offset.</param>
        /// <returns></returns>
        Task<ISearchResponse?> KeywordSearchRequest_KBase(string searchTerm, int offset = 0);

        /// <summary>
        /// Submits a keyword search request for the given search term against the PEC database
        /// </summary>
        /// <param name="searchTerm">The parameterless search term to keyword search on</param>
        /// <param name="offset">The page offset.</param>
        /// <returns></returns>
        Task<ISearchResponse?> KeywordSearchRequest_PEC(string searchTerm, int offset = 0);
    }
}
