// An example caller: registers three storage profiles, starts the host so that their options are
// validated, and runs the file named on the command line through each of them.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Substantive.Infrastructure.BlobStorage;

// The single argument is the path of a local file; any other count prints the usage line and exits
// with code 1.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <file>");
    return 1;
}

// An empty builder brings no configuration sources or default services, so the container holds
// only the registrations below.
HostApplicationBuilder builder = Host.CreateEmptyApplicationBuilder(new());
// Azure and S3 run on the stand-in in stubs/FluentStorage, so made-up credentials do.
builder.Services.AddPolycloudBlobStorageProfiles(profiles =>
{
    // The local root is an absolute folder under the temp directory, since start-up validation
    // rejects a relative root path.
    profiles.Add(new() { Name = "local", PolycloudBlobStorageOptions = new() { StorageProvider = BlobStorageProvider.LocalStorage, LocalStorageRootPath = Path.Combine(Path.GetTempPath(), "blob-storage-example") } });
    profiles.Add(new() { Name = "azure", PolycloudBlobStorageOptions = new() { StorageProvider = BlobStorageProvider.AzureBlobStorage, AzureBlobStorageOptions = new() { AccountName = "exampleaccount", AccountKey = Convert.ToBase64String("made-up account key"u8), ContainerName = "example" } } });
    profiles.Add(new() { Name = "aws", PolycloudBlobStorageOptions = new() { StorageProvider = BlobStorageProvider.AwsS3, AwsS3StorageOptions = new() { AccessKeyId = "AKIAEXAMPLE", SecretAccessKey = "made-up-secret", Region = "eu-west-1", BucketName = "example-bucket" } } });
});
using IHost host = builder.Build();
// A misconfigured profile throws OptionsValidationException here, before any storage is resolved.
await host.StartAsync();

Uri container = new("uploads", UriKind.Relative);
// Only the file name is kept, so a path such as dir/notes.txt becomes uploads/notes.txt.
Uri blob = new("uploads/" + Path.GetFileName(args[0]), UriKind.Relative);
foreach (string profile in new[] { "local", "azure", "aws" })
{
    // Each name must equal a profile's Name, the key its storage is registered under; an unknown
    // key throws.
    IPolycloudBlobStorage storage = host.Services.GetRequiredKeyedService<IPolycloudBlobStorage>(profile);
    await storage.CreateContainerIfNotExistsAsync(container);
    await storage.UploadBlobAsync(blob, args[0]);
    Console.WriteLine($"[{profile}] listed: {string.Join(", ", await storage.ListBlobsAsync(container))}");

    string tempFile = await storage.DownloadAndSaveToTempFileAsync(blob);
    Console.WriteLine($"[{profile}] downloaded: {(await File.ReadAllTextAsync(tempFile)).TrimEnd()}");
    File.Delete(tempFile);

    // Local storage throws NotSupportedException for access links, and catching it keeps the loop
    // going to the next profile.
    try
    {
        Console.WriteLine($"[{profile}] access link: {await storage.GetBlobUrlWithAccessTokenAsync(blob)}");
    }
    catch (NotSupportedException)
    {
        Console.WriteLine($"[{profile}] access link: none for local storage");
    }

    // Removing the container leaves each store without the uploaded blob once the run ends.
    await storage.DeleteContainerIfExistsAsync(container);
}

await host.StopAsync();
return 0;
