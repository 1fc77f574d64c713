/*
 * Pairs a profile name with the options registered under it.
 */
namespace Substantive.Infrastructure.BlobStorage;

public sealed class StorageProfileEntry
{
    public string? Name { get; set; } = null;

    public PolycloudBlobStorageOptions? PolycloudBlobStorageOptions { get; set; } = null;
}
