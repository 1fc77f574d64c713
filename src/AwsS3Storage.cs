/*
 * Implements IPolycloudBlobStorage on an S3 bucket through FluentStorage's IAwsS3BlobStorage
 * client. Each constructor reads one PolycloudBlobStorageOptions snapshot from the options
 * monitor, either the default-named one or a named one, and builds the bucket client from its
 * AwsS3StorageOptions. Every operation joins the caller's relative Uri onto
 * AwsS3StorageOptions.ContainerPath with UriUtils.JoinRelativeUri and passes that joined path to
 * the client. The conditional operations call ExistsAsync first and skip the create or delete
 * depending on the answer. Listings and the container result return joined paths, while uploads
 * return the caller's relative path.
 */
using FluentStorage;
using FluentStorage.AWS.Blobs;
using FluentStorage.Blobs;
using Microsoft.Extensions.Options;

namespace Substantive.Infrastructure.BlobStorage;

internal class AwsS3Storage : IPolycloudBlobStorage
{
    private readonly IAwsS3BlobStorage blobStorage;
    /// <summary>
    /// Snapshot taken in the constructor, so later changes to the monitored options are not seen by
    /// this instance; only a newly constructed instance picks them up.
    /// </summary>
    private readonly PolycloudBlobStorageOptions polycloudBlobStorageOptions;

    /// <summary>
    /// CurrentValue is the options registered under the default empty name. The null-forgiving
    /// operators rely on validation having required AwsS3StorageOptions and its four string
    /// settings; a null AwsS3StorageOptions makes this constructor throw a NullReferenceException.
    /// </summary>
    public AwsS3Storage(IOptionsMonitor<PolycloudBlobStorageOptions> polycloudBlobStorageOptions)
    {
        ArgumentNullException.ThrowIfNull(polycloudBlobStorageOptions);

        this.polycloudBlobStorageOptions = polycloudBlobStorageOptions.CurrentValue;

        StorageFactory.Modules.UseAwsStorage();
        blobStorage = StorageFactory.Blobs.AwsS3(
            this.polycloudBlobStorageOptions.AwsS3StorageOptions!.AccessKeyId!,
            this.polycloudBlobStorageOptions.AwsS3StorageOptions.SecretAccessKey!,
            null,
            this.polycloudBlobStorageOptions.AwsS3StorageOptions.BucketName!,
            this.polycloudBlobStorageOptions.AwsS3StorageOptions.Region!,
            null
            );
    }

    /// <summary>
    /// Same setup as the other constructor, but reads named options through Get(key); the
    /// registration code passes the profile name or optionName as the key.
    /// </summary>
    public AwsS3Storage(string key, IOptionsMonitor<PolycloudBlobStorageOptions> polycloudBlobStorageOptions)
    {
        ArgumentNullException.ThrowIfNull(polycloudBlobStorageOptions);
        this.polycloudBlobStorageOptions = polycloudBlobStorageOptions.Get(key);

        StorageFactory.Modules.UseAwsStorage();
        blobStorage = StorageFactory.Blobs.AwsS3(
            this.polycloudBlobStorageOptions.AwsS3StorageOptions!.AccessKeyId!,
            this.polycloudBlobStorageOptions.AwsS3StorageOptions.SecretAccessKey!,
            null,
            this.polycloudBlobStorageOptions.AwsS3StorageOptions.BucketName!,
            this.polycloudBlobStorageOptions.AwsS3StorageOptions.Region!,
            null
            );
    }

    public async Task<Uri> CreateContainerIfNotExistsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default)
    {
        // The returned Uri is this joined path, not relativeContainerPath, so it already carries
        // the ContainerPath prefix.
        var fullPath = UriUtils.JoinRelativeUri(polycloudBlobStorageOptions.AwsS3StorageOptions!.ContainerPath!, [relativeContainerPath]);

        if (!await blobStorage.ExistsAsync(fullPath, cancellationToken).ConfigureAwait(false))
        {
            // The folder is only created when the existence check fails, so a second call with the
            // same path makes no create call.
            await blobStorage.CreateFolderAsync(fullPath, null, null, cancellationToken).ConfigureAwait(false);
        }

        return new Uri(fullPath, UriKind.Relative);
    }

    public async Task DeleteBlobIfExistsAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default)
    {
        var fullPath = UriUtils.JoinRelativeUri(polycloudBlobStorageOptions.AwsS3StorageOptions!.ContainerPath!, [relativeBlobPath]);

        if (await blobStorage.ExistsAsync(fullPath, cancellationToken).ConfigureAwait(false))
        {
            // DeleteAsync takes an array of paths; here it holds only the single joined path.
            await blobStorage.DeleteAsync([fullPath], cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task DeleteContainerIfExistsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default)
    {
        var fullPath = UriUtils.JoinRelativeUri(polycloudBlobStorageOptions.AwsS3StorageOptions!.ContainerPath!, [relativeContainerPath]);

        // Same exists-then-delete sequence as DeleteBlobIfExistsAsync, applied to the joined
        // container path.
        if (await blobStorage.ExistsAsync(fullPath, cancellationToken).ConfigureAwait(false))
        {
            await blobStorage.DeleteAsync([fullPath], cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task DeleteFolderIfExistsAsync(Uri relativeFolderPath, CancellationToken cancellationToken = default)
    {
        ListOptions listOptions = new()
        {
            FolderPath = UriUtils.JoinRelativeUri(polycloudBlobStorageOptions.AwsS3StorageOptions!.ContainerPath!, [relativeFolderPath]),
        };

        // Every entry listed directly under the folder is deleted, folders with all inside them.
        var items = await blobStorage.ListAsync(listOptions, cancellationToken).ConfigureAwait(false);
        // An empty listing skips the DeleteAsync call, so a missing or empty folder ends without
        // error.
        if (items.Count != 0)
        {
            await blobStorage.DeleteAsync(items.Select(i => i.FullPath).ToArray(), cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<string> DownloadAndSaveToTempFileAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default)
    {
        var fullPath = UriUtils.JoinRelativeUri(polycloudBlobStorageOptions.AwsS3StorageOptions!.ContainerPath!, [relativeBlobPath]);

        // The read stream is disposed when the method returns, after the copy into the temp file
        // has finished.
        using var blobReadStream = await blobStorage.OpenReadAsync(fullPath, cancellationToken).ConfigureAwait(false);

        // A null stream from OpenReadAsync yields string.Empty instead of a file path, so callers
        // have to test the result for emptiness.
        if (blobReadStream is not null)
        {
            var tempFilePath = FileUtils.CreateTempFile();
            // The inner using closes the file before its path is returned, so the caller can open
            // it straight away.
            using (var fileStream = File.Create(tempFilePath))
            {
                // Rewinds to the start before copying, which needs the client's stream to support
                // seeking.
                blobReadStream.Seek(0, SeekOrigin.Begin);
                await blobReadStream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
            }
            return Path.GetFullPath(tempFilePath);
        }

        return string.Empty;
    }

    /// <summary>
    /// The path is joined onto ContainerPath, and the caller disposes the returned stream.
    /// </summary>
    public Task<Stream> DownloadBlobAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default)
    {
        return blobStorage.OpenReadAsync(UriUtils.JoinRelativeUri(polycloudBlobStorageOptions.AwsS3StorageOptions!.ContainerPath!, [relativeBlobPath]), cancellationToken);
    }

    /// <summary>
    /// Returns the blob's presigned download URL, or an empty relative Uri when the blob is missing.
    /// </summary>
    public async Task<Uri> GetBlobUrlWithAccessTokenAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default)
    {
        var fullPath = UriUtils.JoinRelativeUri(polycloudBlobStorageOptions.AwsS3StorageOptions!.ContainerPath!, [relativeBlobPath]);

        if (await blobStorage.ExistsAsync(fullPath, cancellationToken).ConfigureAwait(false))
        {
            return new Uri(await blobStorage.GetPresignedUrlAsync(fullPath, cancellationToken).ConfigureAwait(false));
        }

        return new Uri(string.Empty, UriKind.Relative);
    }

    public async Task<IReadOnlyCollection<Uri>> ListBlobsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default)
    {
        // Lists under the folder path joined onto ContainerPath.
        ListOptions listOptions = new()
        {
            FolderPath = UriUtils.JoinRelativeUri(polycloudBlobStorageOptions.AwsS3StorageOptions!.ContainerPath!, [relativeContainerPath]),
        };

        // ListFilesAsync keeps only file entries, unlike the ListAsync call in
        // ListContainersAndBlobsAsync, which also returns folders.
        var data = await blobStorage.ListFilesAsync(listOptions, cancellationToken).ConfigureAwait(false);

        // Each entry's FullPath, which includes the ContainerPath prefix, becomes a relative Uri;
        // an empty listing gives an empty list.
        return data.Select(c => new Uri(c.FullPath, UriKind.Relative)).ToList();
    }

    public async Task<IReadOnlyCollection<Uri>> ListContainersAndBlobsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default)
    {
        ListOptions listOptions = new()
        {
            FolderPath = UriUtils.JoinRelativeUri(polycloudBlobStorageOptions.AwsS3StorageOptions!.ContainerPath!, [relativeContainerPath]),
        };

        var data = await blobStorage.ListAsync(listOptions, cancellationToken).ConfigureAwait(false);

        return data.Select(c => new Uri(c.FullPath, UriKind.Relative)).ToList();
    }

    public async Task<Uri> UploadBlobAsync(Uri relativeBlobPath, Stream uploadFileStream, CancellationToken cancellationToken = default)
    {
        var fullPath = UriUtils.JoinRelativeUri(polycloudBlobStorageOptions.AwsS3StorageOptions!.ContainerPath!, [relativeBlobPath]);

        // The false argument turns append off, so an existing blob at the joined path is replaced
        // rather than extended.
        await blobStorage.WriteAsync(fullPath, uploadFileStream, false, cancellationToken).ConfigureAwait(false);

        // Returns relativeBlobPath as given, without the ContainerPath prefix, unlike
        // CreateContainerIfNotExistsAsync.
        return relativeBlobPath;
    }

    public async Task<Uri> UploadBlobAsync(Uri relativeBlobPath, string uploadLocalFilePath, CancellationToken cancellationToken = default)
    {
        var fullPath = UriUtils.JoinRelativeUri(polycloudBlobStorageOptions.AwsS3StorageOptions!.ContainerPath!, [relativeBlobPath]);

        await blobStorage.WriteFileAsync(fullPath, uploadLocalFilePath, cancellationToken).ConfigureAwait(false);

        return relativeBlobPath;
    }
}
