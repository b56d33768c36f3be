/*
 * Fetches update metadata from an Azure Table and downloads the matching update file from a Blob
 * container, checking it against an MD5 hash. Both clients are built from a SAS token read from
 * Key Vault on every call, with names and credentials taken from ConstantsHelper and endpoints
 * that environment variables can override. Callers get an entity from GetLatestHubMetadata and
 * pass it to GetHubUpdateFile, which returns the local path or an empty string on any failure.
 */
using Azure.Data.Tables;
using ElmeVio.APIServices.Utilities;
using ElmeVio.Logging;
using Azure.Identity;
using Azure.Data.Tables.Models;
using Azure.Security.KeyVault.Secrets;
using Azure.Storage.Blobs;
using System.Security.Cryptography;

namespace ElmeVio.APIServices
{

    public class AzureStorageService
    {
        public async Task<AppInfoEntity?> GetLatestHubMetadata()
        {
            try
            {
                var tableClient = await GetTableStorageClient();
                return await tableClient.GetEntityAsync<AppInfoEntity>(AppInfoEntity.PartitionName, AppInfoEntity.HubAppName);
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting latest Hub metadata", ex);
            }
            // Reached only after an exception, so a failed lookup yields an empty entity rather
            // than null.
            return new AppInfoEntity();
        }

        public async Task<string> GetHubUpdateFile(AppInfoEntity appInfoEntity, string downloadDirectory)
        {
            try
            {
                var blobContainerClient = await GetBlobContainerClient();
                // Uses the last path segment of FileURL as the blob name, so
                // ".../updates/setup.exe" gives "setup.exe", saved locally as
                // "<Version>_setup.exe".
                var blobName = appInfoEntity.FileURL.Split('/').Last();
                var blobClient = blobContainerClient.GetBlobClient(blobName);
                if (!blobClient.Exists())
                {
                    _logger.Error("Couldn't fine the targeted hub update file in blob storage. Blob name: " + blobName);
                    return string.Empty;
                }

                var fileName = appInfoEntity.Version + "_" + blobName;
                var targetFilePath = Path.Combine(downloadDirectory, fileName);

                // A local copy is reused only when its hash matches; otherwise it is deleted and
                // downloaded again.
                if (File.Exists(targetFilePath))
                {
                    // Re-download the latest hub file if the local copy exists but seems to be corrupted.
                    if (GetFileHash(targetFilePath) == appInfoEntity.FileHashString)
                    {
                        return targetFilePath;
                    }

                    File.Delete(targetFilePath);
                }

                await blobClient.DownloadToAsync(targetFilePath);

                // A mismatched download stays on disk but the call returns empty; the next call
                // finds it, sees the mismatch and deletes it.
                if (GetFileHash(targetFilePath) != appInfoEntity.FileHashString)
                {
                    _logger.Error("Downloaded file hash doesn't match the expected hash");
                    return string.Empty;
                }

                return targetFilePath;
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting hub update file", ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Lowercase hex with no dashes, so bytes 0A-1B give "0a1b". The comparison against
        /// FileHashString is ordinal, so the stored hash must be in the same lowercase form.
        /// </summary>
        public string GetFileHash(string filePath)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        private async Task<TableClient> GetTableStorageClient()
        {
            var sas = await GetSAS();
            // The vault value is appended straight after the table name, so it must bring its own
            // leading "?" to form a valid query string.
            return new TableClient(new Uri((Environment.GetEnvironmentVariable("ELMEVIO_TABLE_URL") ?? "https://" + ConstantsHelper.GetConstant("a_san") + ".table.core.windows.net") + "/" + ConstantsHelper.GetConstant("a_tn") + sas));
        }

        private async Task<BlobContainerClient> GetBlobContainerClient()
        {
            var sas = await GetSAS();
            return new BlobContainerClient(new Uri((Environment.GetEnvironmentVariable("ELMEVIO_BLOB_URL") ?? "https://" + ConstantsHelper.GetConstant("a_san") + ".blob.core.windows.net") + "/" + ConstantsHelper.GetConstant("a_cn") + sas));
        }


        /// <summary>
        /// Builds a new credential and vault client and fetches the secret on every call, so each
        /// table or blob client costs one Key Vault round trip.
        /// </summary>
        private async Task<string> GetSAS()
        {
            string keyVaultName = ConstantsHelper.GetConstant("a_vn");
            string secretName = ConstantsHelper.GetConstant("a_vsn");
            string tenantId = ConstantsHelper.GetConstant("a_tid");
            string clientId = ConstantsHelper.GetConstant("a_cid");
            string clientSecret = ConstantsHelper.GetConstant("a_cs");

            string keyVaultUri = Environment.GetEnvironmentVariable("ELMEVIO_VAULT_URL") ?? $"https://{keyVaultName}.vault.azure.net";
            var clientSecretCredential = new ClientSecretCredential(tenantId, clientId, clientSecret);
            var client = new SecretClient(new Uri(keyVaultUri), clientSecretCredential);
            KeyVaultSecret secret = await client.GetSecretAsync(secretName);
            return secret.Value;
        }

        private log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(AzureStorageService));
    }
}
