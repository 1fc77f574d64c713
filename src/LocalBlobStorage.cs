/*
 * Provides the IPolycloudBlobStorage operations over a local directory through FluentStorage,
 * rooted at LocalStorageRootPath from PolycloudBlobStorageOptions. A constructor reads the current
 * or a named options set once and builds one IBlobStorage over that directory. Every operation
 * passes the caller's relative Uri to the storage as text through ToString, with no ContainerName
 * or ContainerPath prefix, and methods that return a path return the caller's Uri unchanged.
 * Create and delete check existence first as the Azure implementation does, and an access-token
 * URL is not supported.
 */
using FluentStorage;
using FluentStorage.Blobs;
using Microsoft.Extensions.Options;

namespace Substantive.Infrastructure.BlobStorage;

/// <summary>
/// Implements the BlobStorage using System.IO.
/// </summary>
internal class LocalBlobStorage : IPolycloudBlobStorage
{
    /// <summary>
    /// Directory-backed storage created once per instance; every path given to it is taken relative
    /// to LocalStorageRootPath.
    /// </summary>
    private readonly IBlobStorage blobStorage;
    /// <summary>
    /// Options snapshot from construction; only LocalStorageRootPath is read from it.
    /// </summary>
    private readonly PolycloudBlobStorageOptions polycloudBlobStorageOptions;

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalBlobStorage"/> class.
    /// </summary>
    /// <param name="polycloudBlobStorageOptions">
    /// The <see cref="IPolycloudBlobStorage"/> instance setup configuration.
    /// </param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="polycloudBlobStorageOptions"/> is null.</exception>
    public LocalBlobStorage(IOptionsMonitor<PolycloudBlobStorageOptions> polycloudBlobStorageOptions)
    {
        ArgumentNullException.ThrowIfNull(polycloudBlobStorageOptions);
        this.polycloudBlobStorageOptions = polycloudBlobStorageOptions.CurrentValue;

        // Uses the unnamed options set; LocalStorageRootPath is passed to DirectoryFiles as it is.
        this.blobStorage = StorageFactory.Blobs.DirectoryFiles(this.polycloudBlobStorageOptions.LocalStorageRootPath);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalBlobStorage"/> class for a named configuration.
    /// </summary>
    /// <param name="key">The name of the configuration to use.</param>
    /// <param name="polycloudBlobStorageOptions">
    /// The <see cref="IPolycloudBlobStorage"/> instance setup configuration.
    /// </param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="polycloudBlobStorageOptions"/> is null.</exception>
    public LocalBlobStorage(string key, IOptionsMonitor<PolycloudBlobStorageOptions> polycloudBlobStorageOptions)
    {
        ArgumentNullException.ThrowIfNull(polycloudBlobStorageOptions);
        // Same as the unnamed constructor, but reads the options set registered under key.
        this.polycloudBlobStorageOptions = polycloudBlobStorageOptions.Get(key);

        this.blobStorage = StorageFactory.Blobs.DirectoryFiles(this.polycloudBlobStorageOptions.LocalStorageRootPath);
    }

    /// <inheritdoc/>
    public async Task<Uri> CreateContainerIfNotExistsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default)
    {
        // The storage is already rooted at LocalStorageRootPath, so it takes the caller's
        // relative path as it is.
        string fullPath = relativeContainerPath.ToString();
        bool exists = await this.blobStorage.ExistsAsync(fullPath, cancellationToken).ConfigureAwait(false);
        if (!exists)
        {
            await this.blobStorage.CreateFolderAsync(fullPath, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        // Returns the input Uri itself rather than the path text used for the storage calls.
        return relativeContainerPath;
    }

    /// <inheritdoc/>
    public async Task DeleteBlobIfExistsAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default)
    {
        // ToString gives the relative path text as supplied, with no prefix added.
        string fullPath = relativeBlobPath.ToString();
        bool exists = await this.blobStorage.ExistsAsync(fullPath, cancellationToken).ConfigureAwait(false);
        if (exists)
        {
            await this.blobStorage.DeleteAsync([fullPath], cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    public async Task DeleteContainerIfExistsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default)
    {
        // Treated like a single blob: one existence check, then one DeleteAsync on that path.
        string fullPath = relativeContainerPath.ToString();
        bool exists = await this.blobStorage.ExistsAsync(fullPath, cancellationToken).ConfigureAwait(false);
        if (exists)
        {
            await this.blobStorage.DeleteAsync([fullPath], cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    public async Task DeleteFolderIfExistsAsync(Uri relativeFolderPath, CancellationToken cancellationToken = default)
    {
        string fullPath = relativeFolderPath.ToString();
        ListOptions listOptions = new()
        {
            FolderPath = fullPath
        };

        // Lists the entries under the folder and deletes all of them in a single call; an empty
        // listing deletes nothing.
        var items = await this.blobStorage.ListAsync(listOptions, cancellationToken).ConfigureAwait(false);
        if (items.Count != 0)
        {
            var pathsToDelete = items.Select(i => i.FullPath).ToArray();
            await this.blobStorage.DeleteAsync(pathsToDelete, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    public async Task<string> DownloadAndSaveToTempFileAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default)
    {
        string fullPath = relativeBlobPath.ToString();
        // A null stream from OpenReadAsync leads to an empty string; otherwise the blob is copied
        // from its start into a new temp file, whose absolute path is returned and which is left
        // on disk for the caller.
        using var stream = await this.blobStorage.OpenReadAsync(fullPath, cancellationToken).ConfigureAwait(false);
        if (stream != null)
        {
            string tempFilePath = FileUtils.CreateTempFile();
            using FileStream fileStream = File.Create(tempFilePath);
            stream.Seek(0, SeekOrigin.Begin);
            await stream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);

            return Path.GetFullPath(tempFilePath);
        }

        return string.Empty;
    }

    /// <inheritdoc/>
    public Task<Stream> DownloadBlobAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default)
    {
        string fullPath = relativeBlobPath.ToString();
        // The caller receives the open stream and is responsible for disposing it.
        return this.blobStorage.OpenReadAsync(fullPath, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<Uri> GetBlobUrlWithAccessTokenAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default)
    {
        // Local storage offers no access-token URL, so every call fails with
        // NotSupportedException, which surfaces when the returned task is awaited because the
        // method is async.
        throw new NotSupportedException();
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyCollection<Uri>> ListBlobsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default)
    {
        ListOptions requestListOptions = new()
        {
            FolderPath = relativeContainerPath.ToString()
        };

        // Files only, through ListFilesAsync; ListContainersAndBlobsAsync uses ListAsync to
        // include folders too.
        var data = await this.blobStorage.ListFilesAsync(requestListOptions, cancellationToken).ConfigureAwait(false);
        return data.Select(c => new Uri(c.FullPath, UriKind.Relative)).ToList();
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyCollection<Uri>> ListContainersAndBlobsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default)
    {
        ListOptions listOptions = new()
        {
            FolderPath = relativeContainerPath.ToString()
        };

        var data = await this.blobStorage.ListAsync(listOptions, cancellationToken).ConfigureAwait(false);
        // Each FullPath becomes a relative Uri, folders and files alike.
        return data.Select(c => new Uri(c.FullPath, UriKind.Relative)).ToList();
    }

    /// <inheritdoc/>
    public async Task<Uri> UploadBlobAsync(Uri relativeBlobPath, Stream uploadFileStream, CancellationToken cancellationToken = default)
    {
        string fullPath = relativeBlobPath.ToString();
        await this.blobStorage.WriteAsync(fullPath, uploadFileStream, false, cancellationToken).ConfigureAwait(false);

        // Returns the caller's Uri unchanged.
        return relativeBlobPath;
    }

    /// <inheritdoc/>
    public async Task<Uri> UploadBlobAsync(Uri relativeBlobPath, string uploadLocalFilePath, CancellationToken cancellationToken = default)
    {
        string fullPath = relativeBlobPath.ToString();
        // Copies the local file at uploadLocalFilePath into storage at the relative path; the
        // caller's Uri is then returned as is.
        await this.blobStorage.WriteFileAsync(fullPath, uploadLocalFilePath, cancellationToken).ConfigureAwait(false);

        return relativeBlobPath;
    }
}
