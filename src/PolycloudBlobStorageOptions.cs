/*
 * Describes one storage profile: which provider to use, that provider's settings, and the upload
 * limits. Validate checks only what the chosen StorageProvider needs and re-yields the nested
 * options' own results, so errors from the nested settings come out of this one call.
 */
using System.ComponentModel.DataAnnotations;

namespace Substantive.Infrastructure.BlobStorage;

public class PolycloudBlobStorageOptions : IValidatableObject
{
    public BlobStorageProvider StorageProvider { get; set; }

    public string? LocalStorageRootPath { get; set; }

    public AzureBlobStorageOptions? AzureBlobStorageOptions { get; set; }

    public AwsS3StorageOptions? AwsS3StorageOptions { get; set; }

    /// <summary>
    /// 1048576000 is 1000 × 1024 × 1024 bytes; zero, negative or larger values fail the Range
    /// check.
    /// </summary>
    [Range(typeof(long), "1", "1048576000", ErrorMessage = "Misconfigured: UploadFileSizeLimitPerFileBytes cannot exceed 1GB per file.")]
    public long UploadFileSizeLimitPerFileBytes { get; set; } = 1048576000;

    /// <summary>
    /// Comma-separated extensions, each with a leading dot; they are only stored here, not parsed.
    /// </summary>
    public string AllowUploadFileExtensions { get; set; } = ".pdf,.doc,.docx,.xls,.xlsx,.ppt,.pptx," +
                                                            ".jpg,.jpeg,.png,.bmp,.webp,.gif,.svg,.ico,.avif," +
                                                            ".mp3,.wav,.ogg,.webm,.m4a,.aac";

    public string DisallowUploadFileExtensions { get; set; } = ".ade,.adp,.app,.application,.appref-ms,.asp,.aspx,.asx,.bas,.bat,.bgi,.bin,.cab,.cer,.chm,.cmd,.cnt,.com,.cpl,.crt,.cs,.csh,.der,.diagcab,.dll,.exe,.fxp,.gadget,.grp,.hlp,.hpj,.hta,.htc,.inf,.ins,.iso,.isp,.its,.jar,.jnlp,.js,.jse,.ksh,.lnk,.mad,.maf,.mag,.mam,.maq,.mar,.mas,.mat,.mau,.mav,.maw,.mcf,.mda,.mdb,.mde,.mdt,.mdw,.mdz,.msc,.msh,.msh1,.msh2,.mshxml,.msh1xml,.msh2xml,.msi,.msp,.mst,.msu,.ops,.osd,.pcd,.pif,.pl,.plg,.prf,.prg,.printerexport,.ps1,.ps1xml,.ps2,.ps2xml,.psc1,.psc2,.psd1,.psdm1,.pst,.py,.pyc,.pyo,.pyw,.pyz,.pyzw,.reg,.scf,.scr,.sct,.shb,.shs,.theme,.tmp,.url,.vb,.vbe,.vbp,.vbs,.vhd,.vhdx,.vsmacros,.vsw,.webpnp,.website,.ws,.wsc,.wsf,.wsh,.xbap,.xll,.xnk";

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Settings for providers other than the selected one are not checked; for instance, an
        // invalid AzureBlobStorageOptions on an AwsS3 profile passes.
        switch (StorageProvider)
        {
            case BlobStorageProvider.LocalStorage:
                // A blank path gets the "required" error and skips the rooted check; a relative
                // path such as "data/blobs" fails Path.IsPathRooted.
                if (string.IsNullOrWhiteSpace(LocalStorageRootPath))
                {
                    yield return new ValidationResult("Misconfigured: LocalStorageRootPath is required for Local Storage provider.", [nameof(LocalStorageRootPath)]);
                }
                else if (!Path.IsPathRooted(LocalStorageRootPath))
                {
                    yield return new ValidationResult("Misconfigured: LocalStorageRootPath must be a directory root path.", [nameof(LocalStorageRootPath)]);
                }
                break;

            case BlobStorageProvider.AzureBlobStorage:
                if (AzureBlobStorageOptions is null)
                {
                    yield return new ValidationResult("Misconfigured: AzureBlobStorageOptions is required for Azure Blob Storage provider.", [nameof(AzureBlobStorageOptions)]);
                }
                else
                {
                    // Nested results are yielded one by one and keep the member names set in the
                    // nested class.
                    foreach (var validationResults in AzureBlobStorageOptions.Validate(validationContext))
                    {
                        yield return validationResults;
                    }
                }
                break;

            case BlobStorageProvider.AwsS3:
                if (AwsS3StorageOptions is null)
                {
                    yield return new ValidationResult("Misconfigured: AwsS3StorageOptions is required for AWS S3 Storage provider.", [nameof(AwsS3StorageOptions)]);
                }
                else
                {
                    foreach (var validationResults in AwsS3StorageOptions.Validate(validationContext))
                    {
                        yield return validationResults;
                    }
                }
                break;

            // None needs no settings and yields no results.
            case BlobStorageProvider.None:
                break;

            // Reached by an enum value outside the named members, for example an integer cast to
            // BlobStorageProvider.
            default:
                yield return new ValidationResult("Misconfigured: StorageProvider value is missing or invalid.", [nameof(StorageProvider)]);
                break;
        }
    }
}
