/*
 * Azure Table Storage entity for one release record: publish date, file size in MB, file hash,
 * download URL, update description and version. It also carries the PartitionKey, RowKey,
 * Timestamp and ETag that ITableEntity requires.
 */
using Azure;
using Azure.Data.Tables;
using System;

namespace ElmeVio.APIServices
{
    public class AppInfoEntity : ITableEntity
    {
        internal const string PartitionName = "apps";
        internal const string HubAppName = "elmevio";
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTime PublishDate { get; set; }
        public double FileSizeMB { get; set; }
        public string FileHashString { get; set; }
        public string FileURL { get; set; }
        public string UpdateDescription { get; set; }
        public string Version { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }
    }
}
