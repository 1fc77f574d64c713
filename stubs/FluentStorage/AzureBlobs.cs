// Stand-in for FluentStorage's Azure Blob Storage module, which NuGet does not serve: the service
// can't be reached, so the blobs stay in a local folder, and only the access link is computed, by
// Azure.Storage.Blobs, with no network.
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using FluentStorage.Blobs;

namespace FluentStorage.Azure.Blobs;

/// <summary>
/// A blob store of one Azure account, whose paths start with the container name.
/// </summary>
public interface IAzureBlobStorage : IBlobStorage
{
    /// <summary>
    /// The blob's URL, carrying a shared access signature that lets its holder read it.
    /// </summary>
    Task<string> GetBlobSasAsync(string fullPath, CancellationToken cancellationToken = default);
}

/// <summary>
/// Keeps the account's blobs in a local folder, and signs access links as the account would.
/// </summary>
public class AzureDirectoryBlobStorage(BlobServiceClient serviceClient)
    : DirectoryBlobStorage(Path.Combine(Path.GetTempPath(), "FluentStorage.Azure", serviceClient.AccountName)), IAzureBlobStorage
{
    public Task<string> GetBlobSasAsync(string fullPath, CancellationToken cancellationToken = default)
    {
        string[] containerAndBlob = fullPath.Trim('/').Split('/', 2);
        BlobClient blobClient = serviceClient.GetBlobContainerClient(containerAndBlob[0]).GetBlobClient(containerAndBlob[1]);

        // A client made from a SAS connection string already carries that SAS in its URL, and
        // can't sign a new one.
        Uri blobUrl = blobClient.CanGenerateSasUri
            ? blobClient.GenerateSasUri(BlobSasPermissions.Read, DateTimeOffset.UtcNow.AddHours(1))
            : blobClient.Uri;
        return Task.FromResult(blobUrl.ToString());
    }
}
