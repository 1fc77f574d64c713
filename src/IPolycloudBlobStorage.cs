namespace Substantive.Infrastructure.BlobStorage;

/// <summary>
/// Defines the interface for the <see cref="IPolycloudBlobStorage"/> instance.
/// </summary>
public interface IPolycloudBlobStorage
{
    /// <summary>
    /// Creates a new storage container if it doesn't already exist.
    /// </summary>
    /// <param name="relativeContainerPath">The path of the storage container to create relative to the storage root.</param>
    /// <param name="cancellationToken">An optional cancellation token for the request.</param>
    /// <returns>The path of the resulting storage container.</returns>
    Task<Uri> CreateContainerIfNotExistsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a blob from a storage container if it exists.
    /// </summary>
    /// <param name="relativeBlobPath">The path of the storage container blob to delete relative to the storage root.</param>
    /// <param name="cancellationToken">An optional cancellation token for the request.</param>
    /// <returns>A <see cref="Task"/> that represents the long running operation.</returns>
    Task DeleteBlobIfExistsAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a storage container if it exists.
    /// </summary>
    /// <param name="relativeContainerPath">The path of the storage container to delete relative to the storage root.</param>
    /// <param name="cancellationToken">An optional cancellation token for the request.</param>
    /// <returns>A <see cref="Task"/> that represents the long running operation.</returns>
    Task DeleteContainerIfExistsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a storage folder if it exists.
    /// </summary>
    /// <param name="relativeFolderPath">The path of the storage folder to delete relative to the storage root.</param>
    /// <param name="cancellationToken">An optional cancellation token for the request.</param>
    /// <returns>A <see cref="Task"/> that represents the long running operation.</returns>
    Task DeleteFolderIfExistsAsync(Uri relativeFolderPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads and saves a storage container blob to a local file.
    /// </summary>
    /// <param name="relativeBlobPath">The path of the storage blob to download relative to the storage root.</param>
    /// <param name="cancellationToken">An optional cancellation token for the request.</param>
    /// <returns>A <see cref="Task"/> that represents the long running operation.</returns>
    Task<string> DownloadAndSaveToTempFileAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads a storage container blob to a <see cref="Stream"/> instance.
    /// </summary>
    /// <param name="relativeBlobPath">The path of the storage blob to download relative to the storage root.</param>
    /// <param name="cancellationToken">An optional cancellation token for the request.</param>
    /// <returns>A <see cref="Task"/> that represents the long running operation.</returns>
    Task<Stream> DownloadBlobAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the full access <see cref="Uri"/> to the blob storage.
    /// </summary>
    /// <remarks>
    /// The full url to the blob is required since the Azure access key is only generated once for all images within a queried
    /// container batch. If you call this method, ensure you dispose of the full Uri as this contains Azure's access token.
    /// </remarks>
    /// <param name="relativeBlobPath">The path of the storage blob to access token for relative to the storage root.</param>
    /// <param name="cancellationToken">An optional cancellation token for the request.</param>
    /// <returns>The route to the blob.</returns>
    Task<Uri> GetBlobUrlWithAccessTokenAsync(Uri relativeBlobPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the blob paths that reside within the specified storage container.
    /// </summary>
    /// <param name="relativeContainerPath">The path of the storage container blobs to list relative to the storage root.</param>
    /// <param name="cancellationToken">An optional cancellation token for the request.</param>
    /// <returns>A collection of <see cref="Uri"/> results.</returns>
    Task<IReadOnlyCollection<Uri>> ListBlobsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the containers and blob paths that reside directly within the specified storage container.
    /// </summary>
    /// <param name="relativeContainerPath">The path of the storage container to list relative to the storage root.</param>
    /// <param name="cancellationToken">An optional cancellation token for the request.</param>
    /// <returns>A collection of <see cref="Uri"/> results.</returns>
    Task<IReadOnlyCollection<Uri>> ListContainersAndBlobsAsync(Uri relativeContainerPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a storage container blob for a supplied local file.
    /// </summary>
    /// <param name="relativeBlobPath">The path of the storage blob to upload relative to the storage root.</param>
    /// <param name="uploadLocalFilePath">The local path of the file to upload.</param>
    /// <param name="cancellationToken">An optional cancellation token for the request.</param>
    /// <returns>A <see cref="Task"/> that represents the long running operation.</returns>
    Task<Uri> UploadBlobAsync(Uri relativeBlobPath, string uploadLocalFilePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a storage container blob for a supplied <see cref="Stream"/> instance.
    /// </summary>
    /// <param name="relativeBlobPath">The path of the storage blob to upload relative to the storage root.</param>
    /// <param name="uploadFileStream">The stream of the file to upload.</param>
    /// <param name="cancellationToken">An optional cancellation token for the request.</param>
    /// <returns>A <see cref="Task"/> that represents the long running operation.</returns>
    Task<Uri> UploadBlobAsync(Uri relativeBlobPath, Stream uploadFileStream, CancellationToken cancellationToken = default);
}
