namespace Substantive.Infrastructure.BlobStorage;

internal static class FileUtils
{
    /// <summary>
    /// Creates a new, empty temporary file and returns its path.
    /// </summary>
    public static string CreateTempFile() => Path.GetTempFileName();
}
