namespace ElmeVio.APIServices
{
    /// <summary>
    /// Provides an interface to access the required data from the POST serial_lookup
    /// endpoint for printer registration
    /// </summary>
    public interface IPrinterSerialRecord
    {
        /// <summary>
        /// Gets the warranty start date value for printer registration purposes
        /// </summary>
        string WarrantyStart { get; }

        /// <summary>
        /// Gets the warranty end date value for printer registration purposes
        /// </summary>
        string WarrantyEnd { get; }

        /// <summary>
        /// Gets the warranty status which is returned from the POST operation.
        /// </summary>
        string WarrantyStatus { get; }

        /// <summary>
        /// Gets the class ID for the printer record
        /// </summary>
        string ClassId { get; }

        /// <summary>
        /// Gets the class label for the printer record (what the printer actually is)
        /// </summary>
        string Class { get; }

        // mutable, as we need to know how many registrations there are directly
        // without fetching them first.
        public int Registrations { get; set; }
    }
}
