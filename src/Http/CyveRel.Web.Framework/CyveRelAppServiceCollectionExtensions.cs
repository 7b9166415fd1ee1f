/*
 * Registers the program's services in one pass, called from Program: the library, reader-host and
 * sync packages through their own extension methods first, then the concrete hosts, the shell
 * services, identity and the catalogue client. When a service type is registered more than once,
 * resolving one instance returns the last registration, so the order of these calls matters
 * wherever a package registers the same interface. Singletons are shared by the whole process, and
 * scoped services are made once per DI scope.
 */
using CyveRel.Services;
using CyveRel.Services.Ebook;
using CyveRel.Services.ReaderHost;
using CyveRel.Services.Settings;
using CyveRel.Services.Translation;
using CyveRel.Web.Framework.Components.Settings;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NextUI.App;
using NextUI.Blazor.Services;
using NextUI.Core;
using NextUI.Core.Services;
using NextUI.Identity;
using NextUI.Identity.Local;
using NextUI.Identity.ServerProfile;
using NextUI.Identity.Users;
using NxNlp.Lexicon;
using NxNlp.Translation;
using NxReader.Blazor;
using NxReader.Blazor.Services;
using NxReader.Core.Contracts;
using NxReader.Library.Services;
using NxReader.Library.Services.Sync;

namespace CyveRel.Web.Framework;

public static class CyveRelAppServiceCollectionExtensions
{
    /// <summary>
    /// Composes every service of the program: the library, the reader host, sync and the settings
    /// page, then what the host itself hands in.
    /// </summary>
    public static IServiceCollection AddCyveRelApp(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddNxReaderLibrary();
        services.AddNxReaderLibraryReaderHostServices<ReaderHostRouteAssemblyProvider>();
        services.AddNxReaderLibrarySync();
        services.AddCyveRelSettingsPageConfiguration();
        // This comes after AddCyveRelSettingsPageConfiguration. If that call also registered
        // ISettingsPageConfiguration, resolving one instance returns this later one, which adds
        // the translation AI settings group.
        services.AddSingleton<ISettingsPageConfiguration>(_ => new SettingsPageConfiguration
        {
            AdditionalGroups = SettingsPageConfiguration.RenderComponent<TranslationAiSettingsGroup>(),
        });

        // Singleton, as the sync token provider that takes it is one.
        services.AddSingleton(new HttpClient());
        services.AddSingleton<IImportFilePicker, NoImportFilePicker>();
        services.AddSingleton<EpubHtmlExtractor>();
        services.AddSingleton<IChapterDigestService, ChapterDigestService>();
        // The cache is built once, on first resolution, at a path from AppDataPaths.Combine rather
        // than CombineUser.
        services.AddSingleton<ITranslationCache>(_ => new SqliteTranslationCache(AppDataPaths.Combine("translation-cache.db")));
        services.AddSingleton<ILiteLemmaLexicon, LiteLemmaLexicon>();
        // In interactive server rendering each circuit gets its own scope. So these scoped
        // reader-shell hosts, and the nav stack and global page services below, hold state for one
        // connection.
        services.AddScoped<IReaderShellContentResolver, CyveRelReaderShellContentResolver>();
        services.AddScoped<ReaderShellNavigationHostBase, CyveRelReaderShellNavigationHost>();
        services.AddSingleton<IReaderShellPreferencesHost, CyveRelReaderShellPreferencesHost>();
        services.AddScoped<IReaderShellThemeHost, CyveRelReaderShellThemeHost>();

        // NextUI's shell services.
        services.TryAddSingleton(configuration);
        services.AddSingleton<ILocaleState, LocaleState>();
        services.AddSingleton<INextUILocalizer, NextUILocalizer>();
        services.AddSingleton<IAiWorkflowSettingsStore, AiWorkflowSettingsStore>();
        services.AddSingleton<IAiWorkflowProfileResolver, AiWorkflowProfileResolver>();
        services.AddSingleton<IAppSettingsService, AppSettingsService>();
        services.AddScoped<INavStackService, NavStackService>();
        services.AddScoped<IGlobalPageService, GlobalPageService>();

        // Accounts and the sync server.
        services.AddSingleton(_ => new IdentityStore(AppDataPaths.AppDataRoot));
        services.AddSingleton<ILocalUserService, LocalUserService>();
        services.AddSingleton<IIdentityService, IdentityService>();
        services.AddSingleton<ICanonicalUserIdService, CanonicalUserIdService>();
        services.AddSingleton<IServerProfileService, ServerProfileService>();
        services.AddSingleton<ISyncServerProfileBootstrapper, SyncServerProfileBootstrapper>();
        services.AddSingleton<IRemoteIdentityBindingService, RemoteIdentityBindingService>();

        // The Gutenberg catalogue's own client, sent to the Gutenberg and Gutendex addresses the
        // settings name.
        services.AddSingleton<IGutenbergCatalogService>(sp => ActivatorUtilities.CreateInstance<CyveRel.Services.Gutenberg.GutenbergCatalogService>(sp,
            new HttpClient(new CyveRel.Services.Gutenberg.GutenbergAddressHandler(configuration["Gutenberg:BaseAddress"], configuration["Gutendex:BaseAddress"]))));

        // Returns the collection so calls can be chained.
        return services;
    }
}
