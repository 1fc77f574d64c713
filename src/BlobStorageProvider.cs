namespace Substantive.Infrastructure.BlobStorage;

/// <summary>
/// The supported <see cref="IPolycloudBlobStorage"/> implementations.
/// </summary>
public enum BlobStorageProvider
{
    /// <summary>
    /// Use no <see cref="IPolycloudBlobStorage"/> implementation.
    /// </summary>
    None,

    /// <summary>
    /// Use the local storage <see cref="IPolycloudBlobStorage"/> implementation.
    /// </summary>
    LocalStorage,

    /// <summary>
    /// Use the Azure Blob Storage <see cref="IPolycloudBlobStorage"/> implementation.
    /// </summary>
    AzureBlobStorage,

    /// <summary>
    /// Use the Amazon Web Services S3 <see cref="IPolycloudBlobStorage"/> implementation.
    /// </summary>
    AwsS3,
}
