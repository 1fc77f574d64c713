/*
 * Runs the storage operations against local, Azure and S3 storages. Each test uses a freshly
 * started host with its own root folder, account or bucket, so it sees only its own blobs.
 * Uploaded data is checked through listings, downloads and deletes, with listed paths compared as
 * strings after Prefix. Signed links are checked by fragments, since the account and bucket names
 * are random.
 */
namespace Substantive.Infrastructure.BlobStorage.Tests;

/// <summary>
/// Jobs 4 to 9 on each provider. Listings start with the provider's prefix: Azure's container name
/// and ContainerPath, S3's ContainerPath, nothing for local storage.
/// </summary>
public class StorageJobTests
{
    /// <summary>
    /// Paths are given as relative URIs, and the listings show them behind the provider's prefix.
    /// </summary>
    private static readonly Uri Docs = new("docs", UriKind.Relative);
    private static readonly Uri BlobA = new("docs/a.txt", UriKind.Relative);

    /// <summary>
    /// None is left out here; RegistrationTests covers it.
    /// </summary>
    public static TheoryData<BlobStorageProvider> Providers => [BlobStorageProvider.LocalStorage, BlobStorageProvider.AzureBlobStorage, BlobStorageProvider.AwsS3];

    /// <summary>
    /// Follows Storages.Options. Azure's container "box" and its ContainerPath "files" give
    /// "/box/files", so docs/a.txt lists as "/box/files/docs/a.txt". S3's bucket stays out of the
    /// path, leaving "/files", and local storage adds nothing.
    /// </summary>
    private static string Prefix(BlobStorageProvider provider) => provider switch
    {
        BlobStorageProvider.AzureBlobStorage => "/box/files",
        BlobStorageProvider.AwsS3 => "/files",
        _ => string.Empty,
    };

    [Theory]
    [MemberData(nameof(Providers))]
    public async Task CreateContainerIfNotExists_CreatesItOnce(BlobStorageProvider provider)
    {
        var storage = await Storages.StartAsync(Storages.Options(provider));

        await storage.CreateContainerIfNotExistsAsync(Docs);
        // The second call must neither throw nor add a second entry.
        await storage.CreateContainerIfNotExistsAsync(Docs);

        Assert.Equal([Prefix(provider) + "/docs"], (await storage.ListContainersAndBlobsAsync(Storages.Root)).Select(u => u.ToString()));
    }

    [Theory]
    [MemberData(nameof(Providers))]
    public async Task UploadBlob_FromStreamAndFile_KeepsTheLastUpload(BlobStorageProvider provider)
    {
        var storage = await Storages.StartAsync(Storages.Options(provider));
        string localFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(localFile, "from file");

        await Storages.UploadAsync(storage, "docs/a.txt", "hello");
        // The same path with other text, to check that an upload replaces the blob.
        await Storages.UploadAsync(storage, "docs/a.txt", "HELLO2");
        await storage.UploadBlobAsync(new Uri("docs/b.txt", UriKind.Relative), localFile);

        Assert.Equal("HELLO2", await Storages.ReadAsync(storage, BlobA));
        Assert.Equal("from file", await Storages.ReadAsync(storage, new Uri("docs/b.txt", UriKind.Relative)));
    }

    [Theory]
    [MemberData(nameof(Providers))]
    public async Task List_GivesBlobsOnly_OrFoldersAndBlobsDirectlyInside(BlobStorageProvider provider)
    {
        string prefix = Prefix(provider);
        var storage = await Storages.StartAsync(Storages.Options(provider));
        await Storages.UploadAsync(storage, "docs/a.txt", "a");
        // Uploading into sub makes that folder exist without creating it first.
        await Storages.UploadAsync(storage, "docs/sub/b.txt", "b");

        // ListBlobsAsync gives only the blobs directly in docs, leaving out sub/b.txt;
        // ListContainersAndBlobsAsync adds the sub folder as one entry.
        var blobs = await storage.ListBlobsAsync(Docs);
        var entries = await storage.ListContainersAndBlobsAsync(Docs);

        Assert.Equal([prefix + "/docs/a.txt"], blobs.Select(u => u.ToString()));
        Assert.Equal([prefix + "/docs/a.txt", prefix + "/docs/sub"], entries.Select(u => u.ToString()).Order());
    }

    [Theory]
    [MemberData(nameof(Providers))]
    public async Task Download_AsStreamAndToTempFile_EmptyPathWhenMissing(BlobStorageProvider provider)
    {
        var storage = await Storages.StartAsync(Storages.Options(provider));
        await Storages.UploadAsync(storage, "docs/a.txt", "hello");

        string tempFile = await storage.DownloadAndSaveToTempFileAsync(BlobA);

        Assert.Equal("hello", await Storages.ReadAsync(storage, BlobA));
        Assert.Equal("hello", await File.ReadAllTextAsync(tempFile));
        // A missing blob gives an empty path rather than an exception.
        Assert.Equal(string.Empty, await storage.DownloadAndSaveToTempFileAsync(new Uri("docs/missing.txt", UriKind.Relative)));
    }

    [Theory]
    [MemberData(nameof(Providers))]
    public async Task Delete_BlobFolderAndContainer(BlobStorageProvider provider)
    {
        string prefix = Prefix(provider);
        var storage = await Storages.StartAsync(Storages.Options(provider));
        await Storages.UploadAsync(storage, "docs/a.txt", "a");
        await Storages.UploadAsync(storage, "docs/b.txt", "b");
        await Storages.UploadAsync(storage, "docs/sub/c.txt", "c");
        await Storages.UploadAsync(storage, "other/d.txt", "d");

        await storage.DeleteBlobIfExistsAsync(BlobA);
        // Only b.txt is left directly in docs; the nested sub folder doesn't show in a blobs
        // listing.
        Assert.Equal([prefix + "/docs/b.txt"], (await storage.ListBlobsAsync(Docs)).Select(u => u.ToString()));

        // Deleting docs takes the nested sub/c.txt with it.
        await storage.DeleteFolderIfExistsAsync(Docs);
        Assert.Empty(await storage.ListContainersAndBlobsAsync(Docs));

        await storage.DeleteContainerIfExistsAsync(new Uri("other", UriKind.Relative));
        // Repeated to check that deleting a container that is already gone is a no-op.
        await storage.DeleteContainerIfExistsAsync(new Uri("other", UriKind.Relative));
        // The root still lists docs after its folder was deleted, while other is gone.
        Assert.Equal([prefix + "/docs"], (await storage.ListContainersAndBlobsAsync(Storages.Root)).Select(u => u.ToString()));
    }

    /// <summary>
    /// Each row gives a host-and-path fragment and a query marker: "sp=r" is an Azure SAS read
    /// permission, and "X-Amz-Signature=" is the signature of an S3 presigned URL. The fragments
    /// start at the dot because the account or bucket name before it is random.
    /// </summary>
    [Theory]
    [InlineData(BlobStorageProvider.AzureBlobStorage, ".blob.core.windows.net/box/files/docs/a.txt?", "sp=r")]
    [InlineData(BlobStorageProvider.AwsS3, ".s3.eu-west-1.amazonaws.com/files/docs/a.txt?", "X-Amz-Signature=")]
    public async Task GetBlobUrlWithAccessToken_SignsALinkToTheBlob_EmptyWhenMissing(BlobStorageProvider provider, string blobUrl, string signature)
    {
        var storage = await Storages.StartAsync(Storages.Options(provider));
        await Storages.UploadAsync(storage, "docs/a.txt", "a");

        Uri link = await storage.GetBlobUrlWithAccessTokenAsync(BlobA);

        Assert.Contains(blobUrl, link.AbsoluteUri);
        Assert.Contains(signature, link.Query);
        // A missing blob yields a URI with an empty OriginalString rather than an exception.
        Assert.Equal(string.Empty, (await storage.GetBlobUrlWithAccessTokenAsync(new Uri("docs/missing.txt", UriKind.Relative))).OriginalString);
    }

    [Fact]
    public async Task GetBlobUrlWithAccessToken_WithAzureConnectionString_CarriesItsSas()
    {
        var options = Storages.Options(BlobStorageProvider.AzureBlobStorage);
        string account = options.AzureBlobStorageOptions!.AccountName!;
        // With the key removed, the connection string with its read SAS is the only credential.
        options.AzureBlobStorageOptions.AccountKey = null;
        options.AzureBlobStorageOptions.ConnectionString = $"BlobEndpoint=https://{account}.blob.core.windows.net/;SharedAccessSignature=sv=2024-01-01&sp=r&sig=abc";
        var storage = await Storages.StartAsync(options);
        await Storages.UploadAsync(storage, "docs/a.txt", "a");

        Uri link = await storage.GetBlobUrlWithAccessTokenAsync(BlobA);

        // The link is compared whole because it isn't signed anew: the connection string's SAS is
        // appended unchanged after the container, ContainerPath and blob path.
        Assert.Equal($"https://{account}.blob.core.windows.net/box/files/docs/a.txt?sv=2024-01-01&sp=r&sig=abc", link.AbsoluteUri);
    }

    [Fact]
    public async Task GetBlobUrlWithAccessToken_IsNotSupportedOnLocalStorage()
    {
        var storage = await Storages.StartAsync(Storages.Options(BlobStorageProvider.LocalStorage));

        // Local storage makes no access links, so the call throws rather than giving an empty URI
        // as it does for a missing blob.
        await Assert.ThrowsAsync<NotSupportedException>(() => storage.GetBlobUrlWithAccessTokenAsync(BlobA));
    }
}
