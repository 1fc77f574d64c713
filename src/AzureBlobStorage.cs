/*
 * Adapts an Azure Blob Storage account, reached through the FluentStorage library, to the
 * IPolycloudBlobStorage contract. A constructor reads PolycloudBlobStorageOptions once, either the
 * current set or a named one, and builds one IAzureBlobStorage client with shared-key or SAS
 * credentials. Every operation builds one path from the configured ContainerName and ContainerPath
 * plus the caller's relative Uri through UriUtils.JoinRelativeUri, and sends only that joined path
 * to the client. The create and delete operations call ExistsAsync first and act only on its
 * answer. Methods that return a path hand back the joined path rather than the caller's input.
 */
using FluentStorage;
using FluentStorage.Azure.Blobs;
using FluentStorage.Blobs;
using Microsoft.Extensions.Options;

namespace Substantive.Infrastructure.BlobStorage;

/// <summary>
/// Implements the BlobStorage using Azure Blob Storage.
/// </summary>
internal class AzureBlobStorage : IPolycloudBlobStorage
{
    /// <summary>
    /// Client built once in a constructor and used by every operation; it carries whichever
    /// credentials the constructor chose.
    /// </summary>
    private readonly IAzureBlobStorage azureBlobStorage;
    /// <summary>
    /// Options snapshot taken at construction; each operation reads ContainerName and ContainerPath
    /// from it, and the instance never asks the monitor again.
    /// </summary>
    private readonly PolycloudBlobStorageOptions polycloudBlobStorageOptions;

    /// <summary>
    /// Initializes a new instance of the <see cref="AzureBlobStorage"/> class.
    /// </summary>
    /// <param name="polycloudBlobStorageOptions">
    /// The <see cref="IPolycloudBlobStorage"/> instance setup configuration.
    /// </param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="polycloudBlobStorageOptions"/> is null.</exception>
    public AzureBlobStorage(IOptionsMonitor<PolycloudBlobStorageOptions> polycloudBlobStorageOptions)
    {
        ArgumentNullException.ThrowIfNull(polycloudBlobStorageOptions);
        // CurrentValue is the unnamed options set; the second constructor reads a named set
        // instead.
        this.polycloudBlobStorageOptions = polycloudBlobStorageOptions.CurrentValue;

        string accountName = this.polycloudBlobStorageOptions.AzureBlobStorageOptions.AccountName;
        string accountKey = this.polycloudBlobStorageOptions.AzureBlobStorageOptions.AccountKey;
        // Shared-key access is chosen only when both AccountName and AccountKey hold
        // non-whitespace text; if either is null, empty or blank the SAS connection string is
        // used, so a set name with an empty key still takes the SAS branch.
        if (!string.IsNullOrWhiteSpace(accountName) &&
            !string.IsNullOrWhiteSpace(accountKey))
        {
            this.azureBlobStorage = StorageFactory.Blobs.AzureBlobStorageWithSharedKey(
                accountName,
                accountKey);
        }
        else
        {
            // ConnectionString is passed to the factory as it is, with no check of its own here.
            this.azureBlobStorage = StorageFactory.Blobs.AzureBlobStorageWithSas(
                this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ConnectionString);
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AzureBlobStorage"/> class for a named configuration.
    /// </summary>
    /// <param name="key">The name of the configuration to use.</param>
    /// <param name="polycloudBlobStorageOptions">
    /// The <see cref="IPolycloudBlobStorage"/> instance setup configuration.
    /// </param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="polycloudBlobStorageOptions"/> is null.</exception>
    public AzureBlobStorage(string key, IOptionsMonitor<PolycloudBlobStorageOptions> polycloudBlobStorageOptions)
    {
        ArgumentNullException.ThrowIfNull(polycloudBlobStorageOptions);
        // Get(key) picks the named options set; the credential choice below matches the unnamed
        // constructor step for step.
        this.polycloudBlobStorageOptions = polycloudBlobStorageOptions.Get(key);

        string accountName = this.polycloudBlobStorageOptions.AzureBlobStorageOptions.AccountName;
        string accountKey = this.polycloudBlobStorageOptions.AzureBlobStorageOptions.AccountKey;
        if (!string.IsNullOrWhiteSpace(accountName) &&
            !string.IsNullOrWhiteSpace(accountKey))
        {
            this.azureBlobStorage = StorageFactory.Blobs.AzureBlobStorageWithSharedKey(
                accountName,
                accountKey);
        }
        else
        {
            this.azureBlobStorage = StorageFactory.Blobs.AzureBlobStorageWithSas(
                this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ConnectionString);
        }
    }

    /// <inheritdoc/>
    public async Task<Uri> CreateContainerIfNotExistsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default)
    {
        // The joined path is the one checked, created and returned, so the caller gets back the
        // path built from ContainerName, ContainerPath and its own relative path, not its input
        // Uri.
        string fullPath = UriUtils.JoinRelativeUri(this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerName, this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerPath, relativeContainerPath);
        bool exists = await this.azureBlobStorage.ExistsAsync(fullPath, cancellationToken).ConfigureAwait(false);
        if (!exists)
        {
            // Creation is skipped when ExistsAsync already reports the path, so repeated calls
            // leave an existing container in place.
            await this.azureBlobStorage.CreateFolderAsync(fullPath, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        return new Uri(fullPath, UriKind.Relative);
    }

    /// <inheritdoc/>
    public async Task DeleteBlobIfExistsAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default)
    {
        // Deletion runs only after ExistsAsync reports the blob, so a missing blob makes the call
        // a no-op rather than an error.
        string fullPath = UriUtils.JoinRelativeUri(this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerName, this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerPath, relativeBlobPath);
        bool exists = await this.azureBlobStorage.ExistsAsync(fullPath, cancellationToken).ConfigureAwait(false);
        if (exists)
        {
            await this.azureBlobStorage.DeleteAsync([fullPath], cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    public async Task DeleteContainerIfExistsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default)
    {
        // Handled the same way as a single blob: one existence check, then DeleteAsync on that one
        // joined path.
        string fullPath = UriUtils.JoinRelativeUri(this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerName, this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerPath, relativeContainerPath);
        bool exists = await this.azureBlobStorage.ExistsAsync(fullPath, cancellationToken).ConfigureAwait(false);
        if (exists)
        {
            await this.azureBlobStorage.DeleteAsync([fullPath], cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    public async Task DeleteFolderIfExistsAsync(Uri relativeFolderPath, CancellationToken cancellationToken = default)
    {
        // Instead of an existence check, this lists the entries under the joined path and deletes
        // all of them in one DeleteAsync call; an empty listing deletes nothing.
        string fullPath = UriUtils.JoinRelativeUri(this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerName, this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerPath, relativeFolderPath);
        ListOptions listOptions = new()
        {
            FolderPath = fullPath
        };

        var items = await this.azureBlobStorage.ListAsync(listOptions, cancellationToken).ConfigureAwait(false);
        if (items.Count != 0)
        {
            var pathsToDelete = items.Select(i => i.FullPath).ToArray();
            await this.azureBlobStorage.DeleteAsync(pathsToDelete, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    public async Task<string> DownloadAndSaveToTempFileAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default)
    {
        string fullPath = UriUtils.JoinRelativeUri(this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerName, this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerPath, relativeBlobPath);
        // OpenReadAsync can give null, which is checked below; the source stream is disposed when
        // the method returns, whichever branch runs.
        using var stream = await this.azureBlobStorage.OpenReadAsync(fullPath, cancellationToken).ConfigureAwait(false);
        if (stream != null)
        {
            string tempFilePath = FileUtils.CreateTempFile();
            using FileStream fileStream = File.Create(tempFilePath);
            // Rewinds the source to its start before copying, so the temp file receives the whole
            // blob.
            stream.Seek(0, SeekOrigin.Begin);
            await stream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);

            // The FileStream is closed when the method leaves this block, after the copy;
            // GetFullPath makes the returned path absolute, and nothing here deletes the temp
            // file.
            return Path.GetFullPath(tempFilePath);
        }

        // A null stream yields an empty string rather than an exception, so callers test the
        // result for emptiness.
        return string.Empty;
    }

    /// <inheritdoc/>
    public Task<Stream> DownloadBlobAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default)
    {
        string fullPath = UriUtils.JoinRelativeUri(this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerName, this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerPath, relativeBlobPath);
        // The stream is returned without being disposed, so the caller owns it and must dispose
        // it.
        return this.azureBlobStorage.OpenReadAsync(fullPath, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<Uri> GetBlobUrlWithAccessTokenAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default)
    {
        string fullPath = UriUtils.JoinRelativeUri(this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerName, this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerPath, relativeBlobPath);
        bool exists = await this.azureBlobStorage.ExistsAsync(fullPath, cancellationToken).ConfigureAwait(false);
        if (exists)
        {
            string blobUrl = await this.azureBlobStorage.GetBlobSasAsync(fullPath, cancellationToken: cancellationToken).ConfigureAwait(false);
            // GetBlobSasAsync returns text that is parsed here as an absolute Uri.
            return new Uri(blobUrl);
        }

        // A missing blob yields a relative Uri with empty text instead of an exception, so callers
        // can tell the two outcomes apart with IsAbsoluteUri.
        return new Uri(string.Empty, UriKind.Relative);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyCollection<Uri>> ListBlobsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default)
    {
        ListOptions listOptions = new()
        {
            FolderPath = UriUtils.JoinRelativeUri(this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerName, this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerPath, relativeContainerPath)
        };

        // ListFilesAsync returns files only, whereas ListContainersAndBlobsAsync uses ListAsync
        // and also gets folders; each FullPath becomes a relative Uri.
        var data = await this.azureBlobStorage.ListFilesAsync(listOptions, cancellationToken).ConfigureAwait(false);
        return data.Select(c => new Uri(c.FullPath, UriKind.Relative)).ToList();
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyCollection<Uri>> ListContainersAndBlobsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default)
    {
        ListOptions listOptions = new()
        {
            FolderPath = UriUtils.JoinRelativeUri(this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerName, this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerPath, relativeContainerPath)
        };

        // ListAsync returns folders as well as files, so the result mixes container and blob
        // paths, each as a relative Uri built from FullPath.
        var data = await this.azureBlobStorage.ListAsync(listOptions, cancellationToken).ConfigureAwait(false);
        return data.Select(c => new Uri(c.FullPath, UriKind.Relative)).ToList();
    }

    /// <inheritdoc/>
    public async Task<Uri> UploadBlobAsync(Uri relativeBlobPath, Stream uploadFileStream, CancellationToken cancellationToken = default)
    {
        string fullPath = UriUtils.JoinRelativeUri(this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerName, this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerPath, relativeBlobPath);
        // The false argument is passed through to WriteAsync as the append flag, so an existing
        // blob at the same path is written over.
        await this.azureBlobStorage.WriteAsync(fullPath, uploadFileStream, false, cancellationToken).ConfigureAwait(false);

        // Returns the joined storage path, not the caller's relative path.
        return new Uri(fullPath, UriKind.Relative);
    }

    /// <inheritdoc/>
    public async Task<Uri> UploadBlobAsync(Uri relativeBlobPath, string uploadLocalFilePath, CancellationToken cancellationToken = default)
    {
        string fullPath = UriUtils.JoinRelativeUri(this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerName, this.polycloudBlobStorageOptions.AzureBlobStorageOptions.ContainerPath, relativeBlobPath);
        // WriteFileAsync reads the local file at uploadLocalFilePath and writes it to the joined
        // path; the returned Uri is that joined path, as in the stream overload.
        await this.azureBlobStorage.WriteFileAsync(fullPath, uploadLocalFilePath, cancellationToken).ConfigureAwait(false);

        return new Uri(fullPath, UriKind.Relative);
    }
}
