/*
 * Registers the library on real hosts built by Storages and checks both resolution and start-up.
 * The resolution tests confirm that the provider setting picks the storage type, and that named
 * profiles give separate keyed storages that share no blobs. The start-up tests expect an
 * OptionsValidationException carrying a "Misconfigured: " line for each fault, and leave the
 * settings of providers that aren't selected unchecked. A profile without a name is refused during
 * registration itself.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Substantive.Infrastructure.BlobStorage.Tests;

public class RegistrationTests
{
    /// <summary>
    /// None resolves to the local storage, as LocalStorage does; the types are compared by name
    /// only.
    /// </summary>
    [Theory]
    [InlineData(BlobStorageProvider.LocalStorage, "LocalBlobStorage")]
    [InlineData(BlobStorageProvider.AzureBlobStorage, "AzureBlobStorage")]
    [InlineData(BlobStorageProvider.AwsS3, "AwsS3Storage")]
    [InlineData(BlobStorageProvider.None, "LocalBlobStorage")]
    public async Task AddPolycloudBlobStorage_GivesTheProvidersStorage_ReadingTheOptionsUnderItsName(BlobStorageProvider provider, string storageType)
    {
        // The host is already started here, so these options passed validation.
        IPolycloudBlobStorage storage = await Storages.StartAsync(Storages.Options(provider));

        Assert.Equal(storageType, storage.GetType().Name);
        // Without its settings a storage has no root, account or bucket, and fails here.
        Assert.Empty(await storage.ListContainersAndBlobsAsync(Storages.Root));
    }

    [Fact]
    public async Task AddPolycloudBlobStorageProfiles_GivesOneKeyedStoragePerProfile()
    {
        // The unset profile carries no options; the host still starts with it, and the test never
        // resolves it.
        List<StorageProfileEntry> profiles =
        [
            new() { Name = "local", PolycloudBlobStorageOptions = Storages.Options(BlobStorageProvider.LocalStorage) },
            new() { Name = "aws", PolycloudBlobStorageOptions = Storages.Options(BlobStorageProvider.AwsS3) },
            new() { Name = "unset" },
        ];
        var host = await Storages.StartHostAsync(services => services.AddPolycloudBlobStorageProfiles(profiles.ToAction()));

        var local = host.Services.GetRequiredKeyedService<IPolycloudBlobStorage>("local");
        var aws = host.Services.GetRequiredKeyedService<IPolycloudBlobStorage>("aws");

        Assert.Equal("LocalBlobStorage", local.GetType().Name);
        Assert.Equal("AwsS3Storage", aws.GetType().Name);
        // The local file lands at root/docs/a.txt, with no prefix added to the blob path.
        await Storages.UploadAsync(local, "docs/a.txt", "local");
        Assert.True(File.Exists(Path.Combine(profiles[0].PolycloudBlobStorageOptions!.LocalStorageRootPath!, "docs", "a.txt")));
        // The aws storage lists nothing in the same folder, so the profiles don't share a store.
        Assert.Empty(await aws.ListBlobsAsync(new Uri("docs", UriKind.Relative)));
    }

    [Fact]
    public void AddPolycloudBlobStorageProfiles_ThrowsForAProfileWithoutName()
    {
        var services = new ServiceCollection();

        // No host is built: the exception comes from the registration call itself.
        Assert.Throws<InvalidOperationException>(() => services.AddPolycloudBlobStorageProfiles(list => list.Add(new() { PolycloudBlobStorageOptions = Storages.Options(BlobStorageProvider.LocalStorage) })));
    }

    /// <summary>
    /// Each row pairs the expected messages, '|'-separated when one fault gives several, with a
    /// change that breaks otherwise valid local options. The two limit rows show a range:
    /// 5_000_000_000 is too large, and 0 is refused under the same message. Provider rows switch
    /// the provider first so its checks apply. An empty S3 options object yields four messages at
    /// once, so validation reports every fault, not only the first.
    /// </summary>
    public static TheoryData<string, Action<PolycloudBlobStorageOptions>> Misconfigurations => new()
    {
        { "LocalStorageRootPath is required", o => o.LocalStorageRootPath = null },
        { "LocalStorageRootPath must be a directory root path", o => o.LocalStorageRootPath = "relative/blobs" },
        { "UploadFileSizeLimitPerFileBytes cannot exceed 1GB", o => o.UploadFileSizeLimitPerFileBytes = 5_000_000_000 },
        { "UploadFileSizeLimitPerFileBytes cannot exceed 1GB", o => o.UploadFileSizeLimitPerFileBytes = 0 },
        { "StorageProvider value is missing or invalid", o => o.StorageProvider = (BlobStorageProvider)99 },
        { "AzureBlobStorageOptions is required", o => (o.StorageProvider, o.AzureBlobStorageOptions) = (BlobStorageProvider.AzureBlobStorage, null) },
        { "missing Azure Blob Storage credential", o => (o.StorageProvider, o.AzureBlobStorageOptions!.AccountKey) = (BlobStorageProvider.AzureBlobStorage, null) },
        { "ContainerName value is missing", o => (o.StorageProvider, o.AzureBlobStorageOptions!.ContainerName) = (BlobStorageProvider.AzureBlobStorage, " ") },
        { "ContainerPath value has an invalid format", o => (o.StorageProvider, o.AzureBlobStorageOptions!.ContainerPath) = (BlobStorageProvider.AzureBlobStorage, new Uri("https://host/files")) },
        { "AwsS3StorageOptions is required", o => (o.StorageProvider, o.AwsS3StorageOptions) = (BlobStorageProvider.AwsS3, null) },
        { "AccessKeyId value is missing|SecretAccessKey value is missing|Region value is missing|BucketName value is missing", o => (o.StorageProvider, o.AwsS3StorageOptions) = (BlobStorageProvider.AwsS3, new()) },
        { "ContainerPath value has an invalid format", o => (o.StorageProvider, o.AwsS3StorageOptions!.ContainerPath) = (BlobStorageProvider.AwsS3, new Uri("files with spaces", UriKind.Relative)) },
    };

    [Theory]
    [MemberData(nameof(Misconfigurations))]
    public async Task HostStart_StopsOnAMisconfiguredProfile(string messages, Action<PolycloudBlobStorageOptions> misconfigure)
    {
        var options = Storages.Options(BlobStorageProvider.LocalStorage);
        // The options start valid, so any failure comes from the row's change alone.
        misconfigure(options);

        var error = await Assert.ThrowsAsync<OptionsValidationException>(() => Storages.StartHostAsync(services => services.AddPolycloudBlobStorageProfiles(list => list.Add(new() { Name = "files", PolycloudBlobStorageOptions = options }))));

        // Each expected message must appear with the "Misconfigured: " prefix; the exception text
        // may hold more.
        Assert.All(messages.Split('|'), message => Assert.Contains("Misconfigured: " + message, error.Message));
    }

    [Fact]
    public async Task HostStart_IgnoresTheSettingsOfProvidersNotSelected()
    {
        // Local storage is selected, so the empty Azure options and the absolute S3 ContainerPath,
        // which the table rejects when S3 is selected, must not fail start-up.
        var options = Storages.Options(BlobStorageProvider.LocalStorage);
        options.AzureBlobStorageOptions = new();
        options.AwsS3StorageOptions = new() { ContainerPath = new Uri("https://host/files") };

        // The test passes if StartHostAsync doesn't throw; there is no assertion.
        await Storages.StartHostAsync(services => services.AddPolycloudBlobStorageProfiles(list => list.Add(new() { Name = "files", PolycloudBlobStorageOptions = options })));
    }
}
