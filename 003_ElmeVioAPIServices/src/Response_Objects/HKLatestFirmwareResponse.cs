using System.Text.Json.Serialization;

namespace ElmeVio.APIServices.Response_Objects
{
    /// <summary>
    /// Non-nullable string and list properties are left null when the JSON omits them.
    /// </summary>
    public class HKLatestFirmwareResponse
    {
        /// <summary>
        /// Gets the driver name associated with this firmware bundle.
        /// </summary>
        [JsonPropertyName("driverName")]
        public string DriverName { get; set; }

        /// <summary>
        /// Gets the base model of the printers associated with this firmware package.
        /// </summary>
        [JsonPropertyName("baseModel")]
        public HKBaseModel BaseModel { get; set; }

        /// <summary>
        /// Gets the list of firmware assets.
        /// </summary>
        [JsonPropertyName("firmware")]
        public List<HKFirmwareAsset> Firmware { get; set;}
    }

    public class HKFirmwareAsset
    {
        /// <summary>
        /// Gets the name of the individual firmware asset.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets the OS type of this file
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets the url path to a file that corresponds with this particular firmware asset. Typically
        /// and should be appended onto the end of the Portal root URL in order to refer to the correct
        /// location.
        /// </summary>
        [JsonPropertyName("path")]
        public string Path { get; set; }

        /// <summary>
        /// Gets the file name
        /// </summary>
        [JsonPropertyName("filename")]
        public string FileName { get; set; }

        /// <summary>
        /// Gets the file extension
        /// </summary>
        [JsonPropertyName("extension")]
        public string Extension { get; set; }

        /// <summary>
        /// Gets the file timestamp
        /// </summary>
        [JsonPropertyName("timestamp")]
        public long TimeStamp { get; set; }

        /// <summary>
        /// Gets the file mime type
        /// </summary>
        [JsonPropertyName("mimetype")]
        public string MimeType { get; set; }

        /// <summary>
        /// Gets the file size.
        /// </summary>
        [JsonPropertyName("size")]
        public long Size { get; set; }

        /// <summary>
        /// Gets the dir name.
        /// </summary>
        [JsonPropertyName("dirname")]
        public string DirName { get; set; }

        /// <summary>
        /// Gets the base name of the file.
        /// </summary>
        [JsonPropertyName("basename")]
        public string BaseName { get; set; }

        /// <summary>
        /// Gets the url to the file.
        /// </summary>
        [JsonPropertyName("download")]
        public string DownloadUrl { get; set; }
    }

    public class HKBaseModel
    {
        /// <summary>
        /// The JSON names are PascalCase, unlike the camelCase names on the other types.
        /// </summary>
        [JsonPropertyName("BaseModel")]
        public string BaseModel { get; set; }

        [JsonPropertyName("MakersName")]
        public string MakersName { get; set; }

        [JsonPropertyName("ManufacturerName")]
        public string ManufacturerName { get; set; }
    }
}
