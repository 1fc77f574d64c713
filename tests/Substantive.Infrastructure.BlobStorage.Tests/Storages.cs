using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Substantive.Infrastructure.BlobStorage.Tests;

/// <summary>
/// Registers the library as a caller does, and starts the host so that start-up validation runs.
/// </summary>
internal static class Storages
{
    public static readonly Uri Root = new(string.Empty, UriKind.Relative);

    /// <summary>
    /// Settings for every provider, with a fresh root folder, account and bucket; only the selected
    /// provider's part is used.
    /// </summary>
    public static PolycloudBlobStorageOptions Options(BlobStorageProvider provider)
    {
        string id = Guid.NewGuid().ToString("N")[..12];
        return new()
        {
            StorageProvider = provider,
            LocalStorageRootPath = Path.Combine(Path.GetTempPath(), "blobs-" + id),
            AzureBlobStorageOptions = new() { AccountName = "acct" + id, AccountKey = Convert.ToBase64String(new byte[32]), ContainerName = "box", ContainerPath = new Uri("files", UriKind.Relative) },
            AwsS3StorageOptions = new() { AccessKeyId = "AKIDEXAMPLE", SecretAccessKey = "secret", Region = "eu-west-1", BucketName = "bucket-" + id, ContainerPath = new Uri("files", UriKind.Relative) },
        };
    }

    public static async Task<IHost> StartHostAsync(Action<IServiceCollection> register)
    {
        HostApplicationBuilder builder = Host.CreateEmptyApplicationBuilder(new());
        register(builder.Services);
        IHost host = builder.Build();
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// The storage registered under the option name "files".
    /// </summary>
    public static async Task<IPolycloudBlobStorage> StartAsync(PolycloudBlobStorageOptions options)
    {
        IHost host = await StartHostAsync(services => services.AddPolycloudBlobStorage(options.ToAction(), "files"));
        return host.Services.GetRequiredService<IPolycloudBlobStorage>();
    }

    public static async Task<string> ReadAsync(IPolycloudBlobStorage storage, Uri path)
    {
        using var reader = new StreamReader(await storage.DownloadBlobAsync(path));
        return await reader.ReadToEndAsync();
    }

    public static Task<Uri> UploadAsync(IPolycloudBlobStorage storage, string path, string text)
    {
        return storage.UploadBlobAsync(new Uri(path, UriKind.Relative), new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)));
    }
}
