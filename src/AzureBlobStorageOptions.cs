/*
 * Holds Azure Blob Storage credentials, container name and an optional path prefix, and checks
 * them when an Azure profile is validated.
 */
using System.ComponentModel.DataAnnotations;

namespace Substantive.Infrastructure.BlobStorage;

public class AzureBlobStorageOptions : IValidatableObject
{
    public string? AccountName { get; set; }

    public string? AccountKey { get; set; }

    public string? ConnectionString { get; set; }

    public string? ContainerName { get; set; }

    public Uri? ContainerPath { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Credentials pass with both AccountName and AccountKey, or with a non-blank
        // ConnectionString; for example, AccountName set with AccountKey blank and no
        // ConnectionString yields this error.
        if ((string.IsNullOrWhiteSpace(AccountName) ||
            string.IsNullOrWhiteSpace(AccountKey)) &&
            string.IsNullOrWhiteSpace(ConnectionString))
        {
            yield return new ValidationResult("Misconfigured: missing Azure Blob Storage credential. You can use either 'AccountName and AccountKey' or 'ConnectionString with SAS token'.", [nameof(AccountName), nameof(AccountKey), nameof(ConnectionString)]);
        }

        if (string.IsNullOrWhiteSpace(ContainerName))
        {
            yield return new ValidationResult("Misconfigured: ContainerName value is missing or invalid.", [nameof(ContainerName)]);
        }

        // A null ContainerPath is accepted and left null; only a non-null value must be a
        // well-formed relative Uri.
        if (ContainerPath is not null && (!ContainerPath.IsWellFormedOriginalString() || ContainerPath.IsAbsoluteUri))
        {
            yield return new ValidationResult("Misconfigured: ContainerPath value has an invalid format.", [nameof(ContainerPath)]);
        }
    }
}
