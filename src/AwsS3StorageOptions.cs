/*
 * Holds the S3 credentials, region, bucket and path prefix that AwsS3Storage reads, and checks
 * them when an S3 profile is validated.
 */
using System.ComponentModel.DataAnnotations;

namespace Substantive.Infrastructure.BlobStorage;

public class AwsS3StorageOptions : IValidatableObject
{
    public string? AccessKeyId { get; set; }

    public string? SecretAccessKey { get; set; }

    public string? Region { get; set; }

    public string? BucketName { get; set; }

    public Uri? ContainerPath { get; set; }

    /// <summary>
    /// As an iterator, each check runs only while the caller enumerates; every failing check yields
    /// its own result, so a blank key, secret and region give three results.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (string.IsNullOrWhiteSpace(AccessKeyId))
        {
            yield return new ValidationResult("Misconfigured: AccessKeyId value is missing or invalid.", [nameof(AccessKeyId)]);
        }

        if (string.IsNullOrWhiteSpace(SecretAccessKey))
        {
            yield return new ValidationResult("Misconfigured: SecretAccessKey value is missing or invalid.", [nameof(SecretAccessKey)]);
        }

        if (string.IsNullOrWhiteSpace(Region))
        {
            yield return new ValidationResult("Misconfigured: Region value is missing or invalid.", [nameof(Region)]);
        }

        if (string.IsNullOrWhiteSpace(BucketName))
        {
            yield return new ValidationResult("Misconfigured: BucketName value is missing or invalid.", [nameof(BucketName)]);
        }

        // A missing ContainerPath is not an error: it is set to an empty relative Uri, so
        // AwsS3Storage joins onto an empty prefix instead of null once validation has run.
        if (ContainerPath is null)
        {
            ContainerPath = new Uri(string.Empty, UriKind.Relative);
        }
        else if (!ContainerPath.IsWellFormedOriginalString() || ContainerPath.IsAbsoluteUri)
        {
            yield return new ValidationResult("Misconfigured: ContainerPath value has an invalid format.", [nameof(ContainerPath)]);
        }
    }
}
