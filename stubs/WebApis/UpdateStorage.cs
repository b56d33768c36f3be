// The update storage's side of the stand-in: publishes an app version to Azurite (the storage stand-in, stubs/Azurite)
// as the app's update source holds it, the "apps"/"elmevio" entity in the table and the installer's file in the
// container, and makes the account SAS that the vault hands the app. The account (Azurite's development account) and the
// names come from "updateStorage" in data.json.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Azure.Data.Tables;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using static WebApis.WebApisServer;

namespace WebApis;

public sealed class UpdateStorage(JsonObject data, string tableUrl, string blobUrl)
{
    private readonly string _account = Text(data["account"]);
    private readonly string _key = Text(data["key"]);

    public string SecretName => Text(data["sasSecret"]);

    /// <summary>Uploads the version's file and points the table's entity at it; returns the file's content.</summary>
    public async Task<byte[]> PublishAsync(string version)
    {
        var content = System.Text.Encoding.UTF8.GetBytes($"ElmeVio {version} installer (stand-in)");
        var container = new BlobContainerClient(new Uri($"{blobUrl}/{Text(data["container"])}"), new StorageSharedKeyCredential(_account, _key));
        await container.CreateIfNotExistsAsync();
        var blobName = $"ElmeVio-{version}.msix";
        await container.GetBlobClient(blobName).UploadAsync(new BinaryData(content), overwrite: true);

        var table = new TableClient(new Uri(tableUrl), Text(data["table"]), new TableSharedKeyCredential(_account, _key));
        await table.CreateIfNotExistsAsync();
        await table.UpsertEntityAsync(new TableEntity("apps", "elmevio")
        {
            ["PublishDate"] = DateTime.UtcNow,
            ["FileSizeMB"] = content.Length / 1048576.0,
            ["FileHashString"] = Convert.ToHexStringLower(MD5.HashData(content)),
            ["FileURL"] = $"{container.Uri}/{blobName}",
            ["UpdateDescription"] = $"ElmeVio {version}",
            ["Version"] = version,
        });
        return content;
    }

    /// <summary>A read and list SAS for the account's tables and blobs, as the query the app appends to their addresses.</summary>
    public string Sas() => "?" + new AccountSasBuilder(AccountSasPermissions.Read | AccountSasPermissions.List, DateTimeOffset.UtcNow.AddDays(1),
            AccountSasServices.Blobs | AccountSasServices.Tables, AccountSasResourceTypes.All)
        .ToSasQueryParameters(new StorageSharedKeyCredential(_account, _key));
}
