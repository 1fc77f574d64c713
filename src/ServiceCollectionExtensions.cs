/*
 * Registers blob storage with dependency injection, either as several named profiles resolved by
 * key or as one unkeyed service. Both paths register PolycloudBlobStorageOptions under a name with
 * validation at startup, fill it by copying the caller's values through a ToAction helper, and add
 * a transient IPolycloudBlobStorage whose factory builds the provider class matching
 * StorageProvider. The provider classes receive the name and the options monitor, so each resolved
 * instance reads the validated named options, not the object the caller filled in.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Substantive.Infrastructure.BlobStorage;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// The caller fills an empty list in the callback, and each entry becomes named options plus a
    /// keyed transient service under the same name. With no callback, nothing is registered and
    /// services is returned unchanged.
    /// </summary>
    public static IServiceCollection AddPolycloudBlobStorageProfiles(this IServiceCollection services, Action<List<StorageProfileEntry>>? configureOptions = null)
    {
        List<StorageProfileEntry> profileOptions = [];

        configureOptions?.Invoke(profileOptions);

        foreach (var profileOption in profileOptions)
        {
            // A missing Name throws during registration, before anything is added for that entry.
            var optionName = profileOption.Name ?? throw new InvalidOperationException("Storage profile missing Name.");

            // A null PolycloudBlobStorageOptions makes ToAction return null, so the no-op action
            // is used and the named options keep their property defaults. If two entries share a
            // name, both configure actions run in order on the same options, and the later values
            // win.
            services.AddOptionsWithValidateOnStart<PolycloudBlobStorageOptions>(optionName)
                    .Configure(profileOption.PolycloudBlobStorageOptions.ToAction() ?? (_ => { }))
                    .ValidateDataAnnotations();

            // The switch result is discarded; the switch only chooses which registration to add. A
            // null options entry or an unnamed enum value falls to the last arm and gets
            // LocalBlobStorage.
            _ =
                profileOption.PolycloudBlobStorageOptions?.StorageProvider switch
                {
                    BlobStorageProvider.LocalStorage => services.AddKeyedTransient<IPolycloudBlobStorage, LocalBlobStorage>(optionName, (sp, serviceKey) =>
                                                                {
                                                                    var opts = sp.GetRequiredService<IOptionsMonitor<PolycloudBlobStorageOptions>>();
                                                                    // serviceKey is the key the service was resolved
                                                                    // with, which is optionName here, so the instance
                                                                    // reads its own profile's options.
                                                                    return new LocalBlobStorage((string)serviceKey!, opts);
                                                                }),
                    BlobStorageProvider.AzureBlobStorage => services.AddKeyedTransient<IPolycloudBlobStorage, AzureBlobStorage>(optionName, (sp, serviceKey) =>
                                                                {
                                                                    var opts = sp.GetRequiredService<IOptionsMonitor<PolycloudBlobStorageOptions>>();
                                                                    return new AzureBlobStorage((string)serviceKey!, opts);
                                                                }),
                    BlobStorageProvider.AwsS3 => services.AddKeyedTransient<IPolycloudBlobStorage, AwsS3Storage>(optionName, (sp, serviceKey) =>
                                                                {
                                                                    var opts = sp.GetRequiredService<IOptionsMonitor<PolycloudBlobStorageOptions>>();
                                                                    return new AwsS3Storage((string)serviceKey!, opts);
                                                                }),
                    _ => services.AddKeyedTransient<IPolycloudBlobStorage, LocalBlobStorage>(optionName, (sp, serviceKey) =>
                                                                {
                                                                    var opts = sp.GetRequiredService<IOptionsMonitor<PolycloudBlobStorageOptions>>();
                                                                    return new LocalBlobStorage((string)serviceKey!, opts);
                                                                })
                };
        }

        return services;
    }

    [return: MaybeNull]
    public static Action<List<StorageProfileEntry>>? ToAction([MaybeNull] this List<StorageProfileEntry> wrappedOptions)
    {
        // The returned action clears the target list first, then adds new entries that share each
        // source entry's options object rather than copying it.
        return wrappedOptions is null ? null : (options) =>
                                               {
                                                   options.Clear();
                                                   foreach (var item in wrappedOptions)
                                                   {
                                                       options.Add(new StorageProfileEntry
                                                                   {
                                                                       Name = item.Name,
                                                                       PolycloudBlobStorageOptions = item.PolycloudBlobStorageOptions
                                                                   });
                                                   }
                                               };
    }

    /// <summary>
    /// optionName defaults to the empty string, which is the default options name that
    /// IOptionsMonitor.CurrentValue returns.
    /// </summary>
    public static void AddPolycloudBlobStorage(this IServiceCollection services, Action<PolycloudBlobStorageOptions>? configureOptions = null, string optionName = "")
    {
        ArgumentNullException.ThrowIfNull(services);

        // The callback fills a local instance, and its values reach the options system only
        // through the copy action registered below.
        var storageOptions = new PolycloudBlobStorageOptions();

        // Invoke the configuration action to set the options
        configureOptions?.Invoke(storageOptions);

        // Bind the options using OptionsBuilder
        services.AddOptionsWithValidateOnStart<PolycloudBlobStorageOptions>(optionName)
                .Configure(storageOptions.ToAction())
                .ValidateDataAnnotations(); // Ensure the options are validated when injected;

        // The unkeyed implementations are created through their (name, monitor) constructors, so
        // they read the options configured under optionName.
        switch (storageOptions?.StorageProvider)
        {
            // The provider is read from the local instance at registration time, so later
            // configuration of StorageProvider does not change which class is built.
            case BlobStorageProvider.LocalStorage:
                services.AddTransient<IPolycloudBlobStorage>(sp => new LocalBlobStorage(optionName, sp.GetRequiredService<IOptionsMonitor<PolycloudBlobStorageOptions>>()));
                break;

            case BlobStorageProvider.AzureBlobStorage:
                services.AddTransient<IPolycloudBlobStorage>(sp => new AzureBlobStorage(optionName, sp.GetRequiredService<IOptionsMonitor<PolycloudBlobStorageOptions>>()));
                break;

            case BlobStorageProvider.AwsS3:
                services.AddTransient<IPolycloudBlobStorage>(sp => new AwsS3Storage(optionName, sp.GetRequiredService<IOptionsMonitor<PolycloudBlobStorageOptions>>()));
                break;

            default:
                // Any provider value without its own case, None included, gets LocalBlobStorage.
                services.AddTransient<IPolycloudBlobStorage>(sp => new LocalBlobStorage(optionName, sp.GetRequiredService<IOptionsMonitor<PolycloudBlobStorageOptions>>()));
                break;
        }
    }

    [return: MaybeNull]
    public static Action<PolycloudBlobStorageOptions>? ToAction([MaybeNull] this PolycloudBlobStorageOptions wrappedOptions)
    {
        // Copies each property by assignment, so the nested AzureBlobStorageOptions and
        // AwsS3StorageOptions objects are shared with the source; a change made to them during
        // validation, such as the S3 ContainerPath default, shows through both.
        return wrappedOptions is null ? null : (options) =>
                                               {
                                                   options.StorageProvider = wrappedOptions.StorageProvider;
                                                   options.LocalStorageRootPath = wrappedOptions.LocalStorageRootPath;
                                                   options.AzureBlobStorageOptions = wrappedOptions.AzureBlobStorageOptions;
                                                   options.AwsS3StorageOptions = wrappedOptions.AwsS3StorageOptions;
                                                   options.UploadFileSizeLimitPerFileBytes = wrappedOptions.UploadFileSizeLimitPerFileBytes;
                                                   options.AllowUploadFileExtensions = wrappedOptions.AllowUploadFileExtensions;
                                                   options.DisallowUploadFileExtensions = wrappedOptions.DisallowUploadFileExtensions;
                                               };
    }
}
