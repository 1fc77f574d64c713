// Stand-in for FluentStorage's AWS S3 module, which NuGet does not serve: the service can't be
// reached, so the bucket's blobs stay in a local folder, and only the presigned URL is computed, by
// AWSSDK.S3, with no network.
using Amazon.S3;
using Amazon.S3.Model;
using FluentStorage.Blobs;

namespace FluentStorage.AWS.Blobs;

/// <summary>
/// A blob store of one S3 bucket.
/// </summary>
public interface IAwsS3BlobStorage : IBlobStorage
{
    /// <summary>
    /// A presigned URL that lets its holder download the blob.
    /// </summary>
    Task<string> GetPresignedUrlAsync(string fullPath, CancellationToken cancellationToken = default);
}

/// <summary>
/// Keeps the bucket's blobs in a local folder, and presigns URLs as the bucket's client would.
/// </summary>
public class AwsS3DirectoryBlobStorage(AmazonS3Client client, string bucketName)
    : DirectoryBlobStorage(Path.Combine(Path.GetTempPath(), "FluentStorage.AwsS3", bucketName)), IAwsS3BlobStorage
{
    public Task<string> GetPresignedUrlAsync(string fullPath, CancellationToken cancellationToken = default)
    {
        return client.GetPreSignedURLAsync(new GetPreSignedUrlRequest
        {
            BucketName = bucketName,
            Key = fullPath.Trim('/'),
            Verb = HttpVerb.GET,
            Expires = DateTime.UtcNow.AddHours(1),
        });
    }
}
