// Stand-in for FluentStorage's blob API, which NuGet does not serve in the form this library calls:
// only the members that the storage classes call, kept in a folder on the local disk.
namespace FluentStorage.Blobs;

/// <summary>
/// One entry of a listing.
/// </summary>
public class Blob
{
    /// <summary>
    /// '/' followed by the entry's path from the store's root.
    /// </summary>
    public string FullPath { get; set; }
}

/// <summary>
/// What to list.
/// </summary>
public class ListOptions
{
    /// <summary>
    /// The folder whose direct entries are listed, relative to the store's root.
    /// </summary>
    public string FolderPath { get; set; }
}

/// <summary>
/// A store of blobs addressed by paths relative to its root.
/// </summary>
public interface IBlobStorage
{
    Task<bool> ExistsAsync(string fullPath, CancellationToken cancellationToken = default);

    Task CreateFolderAsync(string folderPath, string markerFileName = null, string markerFileContent = null, CancellationToken cancellationToken = default);

    Task DeleteAsync(IEnumerable<string> fullPaths, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<Blob>> ListAsync(ListOptions options, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<Blob>> ListFilesAsync(ListOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gives null when the blob is missing.
    /// </summary>
    Task<Stream> OpenReadAsync(string fullPath, CancellationToken cancellationToken = default);

    Task WriteAsync(string fullPath, Stream dataStream, bool append = false, CancellationToken cancellationToken = default);

    Task WriteFileAsync(string fullPath, string localFilePath, CancellationToken cancellationToken = default);
}

/// <summary>
/// Keeps the blobs as files below a root folder, with System.IO.
/// </summary>
public class DirectoryBlobStorage(string rootPath) : IBlobStorage
{
    public Task<bool> ExistsAsync(string fullPath, CancellationToken cancellationToken = default)
    {
        string localPath = this.ToLocalPath(fullPath);
        return Task.FromResult(File.Exists(localPath) || Directory.Exists(localPath));
    }

    /// <summary>
    /// A folder on disk stands without a marker file, so none is written.
    /// </summary>
    public Task CreateFolderAsync(string folderPath, string markerFileName = null, string markerFileContent = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(this.ToLocalPath(folderPath));
        return Task.CompletedTask;
    }

    public Task DeleteAsync(IEnumerable<string> fullPaths, CancellationToken cancellationToken = default)
    {
        foreach (string localPath in fullPaths.Select(this.ToLocalPath))
        {
            if (File.Exists(localPath))
            {
                File.Delete(localPath);
            }
            else if (Directory.Exists(localPath))
            {
                Directory.Delete(localPath, true);
            }
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyCollection<Blob>> ListAsync(ListOptions options, CancellationToken cancellationToken = default)
    {
        return this.List(options, Directory.EnumerateFileSystemEntries);
    }

    public Task<IReadOnlyCollection<Blob>> ListFilesAsync(ListOptions options, CancellationToken cancellationToken = default)
    {
        return this.List(options, Directory.EnumerateFiles);
    }

    /// <summary>
    /// The content is read whole, so no handle on the file stays open with the caller.
    /// </summary>
    public async Task<Stream> OpenReadAsync(string fullPath, CancellationToken cancellationToken = default)
    {
        string localPath = this.ToLocalPath(fullPath);
        return File.Exists(localPath) ? new MemoryStream(await File.ReadAllBytesAsync(localPath, cancellationToken).ConfigureAwait(false)) : null;
    }

    public async Task WriteAsync(string fullPath, Stream dataStream, bool append = false, CancellationToken cancellationToken = default)
    {
        string localPath = this.ToLocalPath(fullPath);
        Directory.CreateDirectory(Path.GetDirectoryName(localPath));
        using FileStream fileStream = new(localPath, append ? FileMode.Append : FileMode.Create);
        await dataStream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
    }

    public Task WriteFileAsync(string fullPath, string localFilePath, CancellationToken cancellationToken = default)
    {
        string localPath = this.ToLocalPath(fullPath);
        Directory.CreateDirectory(Path.GetDirectoryName(localPath));
        File.Copy(localFilePath, localPath, true);
        return Task.CompletedTask;
    }

    private Task<IReadOnlyCollection<Blob>> List(ListOptions options, Func<string, IEnumerable<string>> enumerate)
    {
        string localPath = this.ToLocalPath(options.FolderPath ?? string.Empty);
        IReadOnlyCollection<Blob> blobs = Directory.Exists(localPath)
            ? enumerate(localPath).Select(p => new Blob { FullPath = "/" + Path.GetRelativePath(rootPath, p).Replace(Path.DirectorySeparatorChar, '/') }).ToList()
            : [];
        return Task.FromResult(blobs);
    }

    private string ToLocalPath(string fullPath) => Path.Combine(rootPath, fullPath.Trim('/'));
}
