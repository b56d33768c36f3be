namespace ElmeVio.APIServices
{
    // Basic view of the printer record for extracting data.
    public interface ISugarPrinterModelRecord
    {
        string PrinterID { get; }
        /// <summary>
        /// The array members may hold several entries each; the names give no fixed count.
        /// </summary>
        string[] Connections { get; }
        string PrinterName { get; }
        string PrinterTitle { get; }

        // applicable to Duplex (double sided) models
        string DuplexPrinting { get; }

        string[] StandardFeatures { get; }
        string[] OptionalFeatures { get; }

        // applicable to introduced model released after Dec 2023
        bool Dpi600Printing { get; }
    }
}
