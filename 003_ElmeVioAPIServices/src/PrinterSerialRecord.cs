using C = System.Text.Json.Serialization.JsonPropertyNameAttribute;

namespace ElmeVio.APIServices
{
    /// <summary>
    /// This is a record snippet of the GetSerial response
    /// used for data passing
    /// </summary>
    /// <remarks>
    /// No null warnings are present because all properties are assumed to be present in JSON response
    /// </remarks>
    public record PrinterSerialRecord : IPrinterSerialRecord
    {
        /// <summary>
        /// Dates arrive as strings and are kept as strings, so no date parsing happens here and any
        /// format the service sends passes through unchanged.
        /// </summary>
        [C("warranty_start")]
        public string WarrantyStart { get; set; }
        [C("warranty_end")]
        public string WarrantyEnd { get; set; }
        [C("warranty_status")]
        public string WarrantyStatus { get; set; }
        [C("class_id")]
        public string ClassId { get; set; }
        [C("_class")]
        public string Class { get; set; }
        /// <summary>
        /// Numeric JSON fields map to int; a quoted number or a fractional value in the response
        /// fails deserialization of the whole record.
        /// </summary>
        [C("registrations")]
        public int Registrations { get; set; }
        [C("id")]
        public string Id { get; set; }
        [C("serial")]
        public string Serial { get; set; }
        [C("status")]
        public string Status { get; set; }
        [C("shipped_date")]
        public string ShippedDate { get; set; }
        [C("product_desc")]
        public string ProductDesc { get; set; }
        [C("class_code")]
        public string ClassCode { get; set; }
        [C("product_id")]
        public string ProductId { get; set; }
        [C("product_code")]
        public string ProductCode { get; set; }
        [C("dealer_sap")]
        public string DealerSap { get; set; }
        [C("dealer_id")]
        public string DealerId { get; set; }
        [C("sub_dealer_id")]
        public string SubDealerId { get; set; }
        [C("hostname")]
        public string Hostname { get; set; }
        [C("holokote")]
        public int Holokote { get; set; }
        /// <summary>
        /// Property names are matched as written, so "Duo" and "Smart" keep their capitalised JSON
        /// keys while the rest are lower-case; with default options the case must match exactly.
        /// </summary>
        [C("Duo")]
        public int Duo { get; set; }
        [C("Smart")]
        public int Smart { get; set; }

    }
}
