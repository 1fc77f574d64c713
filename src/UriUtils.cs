namespace Substantive.Infrastructure.BlobStorage;

/// <summary>
/// Joins storage paths.
/// </summary>
internal static class UriUtils
{
    public static string JoinRelativeUri(string containerName, Uri? containerPath, Uri path) => Join([containerName, containerPath?.ToString(), path.ToString()]);

    public static string JoinRelativeUri(Uri containerPath, IEnumerable<Uri> paths) => Join([containerPath.ToString(), .. paths.Select(p => p.ToString())]);

    /// <summary>
    /// Joins the parts that are not null or empty with single '/' separators, trimming the slashes
    /// where two parts meet.
    /// </summary>
    private static string Join(IEnumerable<string?> parts)
    {
        return parts.Where(p => !string.IsNullOrEmpty(p))
                    .Aggregate(string.Empty, (joined, part) => joined.Length == 0 ? part! : joined.TrimEnd('/') + "/" + part!.TrimStart('/'));
    }
}
