// Stand-in for FluentStorage's entry point, which NuGet does not serve in the form this library
// calls: each factory gives a store kept in a local folder (see Blobs.cs), and the Azure and
// S3 ones hold the served SDK's client, which signs their access links.
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Azure.Storage;
using Azure.Storage.Blobs;
using FluentStorage.AWS.Blobs;
using FluentStorage.Azure.Blobs;
using FluentStorage.Blobs;

namespace FluentStorage;

/// <summary>
/// Makes the blob stores.
/// </summary>
public static class StorageFactory
{
    public static BlobStorageFactory Blobs { get; } = new();

    public static ModuleFactory Modules { get; } = new();
}

public class BlobStorageFactory
{
    public IBlobStorage DirectoryFiles(string rootPath) => new DirectoryBlobStorage(rootPath);

    /// <summary>
    /// One store per bucket. The AWS module must have been registered first.
    /// </summary>
    public IAwsS3BlobStorage AwsS3(string accessKeyId, string secretAccessKey, string sessionToken, string bucketName, string region, string serviceUrl)
    {
        if (!StorageFactory.Modules.AwsStorageUsed)
        {
            throw new InvalidOperationException("The AWS module is not registered: call StorageFactory.Modules.UseAwsStorage() first.");
        }

        AWSCredentials credentials = sessionToken is null
            ? new BasicAWSCredentials(accessKeyId, secretAccessKey)
            : new SessionAWSCredentials(accessKeyId, secretAccessKey, sessionToken);
        AmazonS3Config config = new() { RegionEndpoint = RegionEndpoint.GetBySystemName(region) };
        if (serviceUrl is not null)
        {
            config.ServiceURL = serviceUrl;
        }

        return new AwsS3DirectoryBlobStorage(new AmazonS3Client(credentials, config), bucketName);
    }

    /// <summary>
    /// One store per account.
    /// </summary>
    public IAzureBlobStorage AzureBlobStorageWithSharedKey(string accountName, string key)
    {
        return new AzureDirectoryBlobStorage(new BlobServiceClient(new Uri($"https://{accountName}.blob.core.windows.net"), new StorageSharedKeyCredential(accountName, key)));
    }

    /// <summary>
    /// One store per account that the connection string names.
    /// </summary>
    public IAzureBlobStorage AzureBlobStorageWithSas(string connectionString) => new AzureDirectoryBlobStorage(new BlobServiceClient(connectionString));
}

public class ModuleFactory
{
    internal bool AwsStorageUsed { get; private set; }

    public void UseAwsStorage() => this.AwsStorageUsed = true;
}
