/*
 * Fills a Microsoft dependency-injection container with the NxReader library and its Reader Host
 * adapters, using two extension methods that a host calls while building its services.
 * AddNxReaderLibrary registers storage, import, format, bundle-split, collection, catalogue,
 * web-reader, similarity, learning and translation services. Most are singletons; a few are
 * scoped, so there is one instance per DI scope. AddNxReaderLibraryReaderHostServices maps the
 * Reader Host contracts onto library stores, plugins and content loaders, and adds the host's
 * route assembly provider. Only the options object on the web-reader line is built here; the
 * container creates every other instance on first request.
 */
using NxReader.Blazor.Services;
using NxReader.Core;
using NxReader.Core.Contracts;
using NxReader.Core.Contracts.Plugins;
using NxReader.NlpPlugins;
using NxReader.NlpPlugins.ReadAloud;
using CyveRel.Services;
using CyveRel.Services.Ebook;
using CyveRel.Services.Ebook.FormatAdapters;
using CyveRel.Services.Ebook.BundleSplit;
using CyveRel.Services.Reader;
using CyveRel.Services.EasyRead;
using CyveRel.Services.Ebook.Import;
using CyveRel.Services.Ebook.Similarity;
using CyveRel.Services.Ebook.State;
using CyveRel.Services.Ebook.SpacedRepetition;
using CyveRel.Services.Translation;
using CyveRel.Services.Gutenberg;
using CyveRel.Services.LocalLibrary;
using CyveRel.Services.ReaderHost;
using CyveRel.Services.WebReader;
using Microsoft.Extensions.DependencyInjection;

namespace NxReader.Library.Services;

/// <summary>
/// Registers the platform-neutral NxReader library services behind
/// <see cref="IEbookLibraryService"/>, plus the Reader Host adapters.
/// </summary>
public static class NxReaderLibraryServiceCollectionExtensions
{
    /// <summary>
    /// Registers the library, import, format, similarity, learning, translation,
    /// catalogue and web reader services.
    /// </summary>
    public static IServiceCollection AddNxReaderLibrary(this IServiceCollection services)
    {
        // This static call runs at once when AddNxReaderLibrary is invoked, not when a service is
        // resolved, so it happens even if nothing is ever taken from the container.
        LibraryLocaleExtensions.AddLibraryLocales(110);
        services.AddSingleton<LayoutModeStore>();
        services.AddSingleton<IFavoriteStore, JsonFavoriteStore>();
        services.AddSingleton<IReadingStyleService, JsonReadingStyleStore>();

        // The concrete store is registered once, and the interface forwards to it through a
        // factory. Code asking for either type then shares one instance. A plain
        // AddSingleton<ILibraryIndexStore, SqliteLibraryIndexStore> would create a second,
        // separate singleton.
        services.AddSingleton<SqliteLibraryIndexStore>();
        services.AddSingleton<ILibraryIndexStore>(sp =>
            sp.GetRequiredService<SqliteLibraryIndexStore>());

        services.AddSingleton<IEpubParser, EpubArchiveParser>();
        services.AddSingleton<IEbookLibraryService, EbookLibraryService>();

        // Reader Host services for the real library path. These remain
        // platform-neutral; Blazor/MAUI hosts bind route providers separately.
        services.AddSingleton<NxReaderLibraryBookContentProvider>();
        // These concrete singletons are a different registration from the interface mappings in
        // AddNxReaderLibraryReaderHostServices. A type mapping there builds its own instance
        // rather than forwarding to these.
        services.AddSingleton<NxReaderLibraryReadingPositionStore>();
        services.AddSingleton<NxReaderLibraryBookmarkStore>();

        services.AddSingleton<IEbookImportService, EbookImportService>();

        services.AddSingleton<IReadingStateService, ReadingStateService>();

        // No-op implementations give these contracts a default so that LocalLibraryService can
        // always be resolved. A host that registers its own implementation later overrides the
        // default, because a single-service request returns the last registration.
        services.AddSingleton<ILocalLibraryRootAccessService, NoOpLocalLibraryRootAccessService>();
        services.AddSingleton<ILocalLibraryProviderItemIdentityService, NoOpLocalLibraryProviderItemIdentityService>();
        services.AddSingleton<ILocalLibraryRootUiCapabilityService, DefaultLocalLibraryRootUiCapabilityService>();
        services.AddSingleton<ILocalLibraryService, LocalLibraryService>();

        // Scoped registrations live per DI scope. A singleton that takes one of these in its
        // constructor would hold it past its scope, and scope validation rejects that.
        services.AddScoped<IReaderShellBootstrapFactory, CyveRelReaderShellBootstrapFactory>();
        services.AddScoped<IReaderNavigationService, ReaderNavigationService>();
        // Five detectors share one contract. Code asking for IEnumerable<IBundleDetector> receives
        // all five in this order, while a request for a single IBundleDetector gets only the last
        // one, TitlePatternBundleDetector.
        services.AddSingleton<IBundleDetector, BoilerplateSequenceBundleDetector>();
        services.AddSingleton<IBundleDetector, NcxNavigationBundleDetector>();
        services.AddSingleton<IBundleDetector, Epub3NavBundleDetector>();
        services.AddSingleton<IBundleDetector, TocStructureBundleDetector>();
        services.AddSingleton<IBundleDetector, TitlePatternBundleDetector>();
        services.AddSingleton<CompositeBundleDetector>();
        services.AddSingleton<IBundleSplitService, BundleSplitService>();

        // Smart collection rules register as ISmartCollectionRule; ICollectionService
        // picks them all up via DI.
        services.AddSingleton<ISmartCollectionRule, BundleBooksSmartRule>();
        // A new smart rule is added as another ISmartCollectionRule line before this one. Only
        // BundleBooksSmartRule is registered now.
        services.AddSingleton<ICollectionService, CollectionService>();

        services.AddSingleton<IGutenbergCatalogStore, JsonGutenbergCatalogStore>();
        services.AddSingleton<IGutenbergMetadataLocalizer, NoOpGutenbergMetadataLocalizer>();
        services.AddSingleton<IGutenbergFormatSelector, GutenbergFormatSelector>();
        services.AddSingleton<IGutenbergCatalogService, GutenbergCatalogService>();

        // Local web browser reading. The relay is shared as the IWebBrowserHost.
        services.AddSingleton<IWebArticleStore, SqliteWebArticleStore>();
        // The container hands out this instance built with default settings. Because the container
        // did not create it, it does not dispose it either.
        services.AddSingleton(new WebReaderRuntimeOptions());
        services.AddSingleton<IWebReaderService, WebReaderService>();
        services.AddSingleton<CyveRel.Services.WebReader.Cleaning.IAiContentCleaner, CyveRel.Services.WebReader.Cleaning.AiContentCleaner>();
        services.AddSingleton<WebBrowserHostRelay>();
        // This uses the same forwarding pattern as the index store, so IWebBrowserHost and
        // WebBrowserHostRelay resolve to one shared relay.
        services.AddSingleton<IWebBrowserHost>(sp => sp.GetRequiredService<WebBrowserHostRelay>());
        services.AddScoped<WebReaderNavigationService>();

        // Similarity matchers are registered as `ISimilarityMatcher` singletons;
        // a new matcher just adds one line here.
        services.AddSingleton<ISimilarityMatcher, HashSimilarityMatcher>();
        // The four matchers resolve as a collection in this order: hash, identifier, metadata,
        // content.
        services.AddSingleton<ISimilarityMatcher, IdentifierSimilarityMatcher>();
        services.AddSingleton<ISimilarityMatcher, MetadataSimilarityMatcher>();
        services.AddSingleton<ISimilarityMatcher, ContentSimilarityMatcher>();
        services.AddSingleton<IContentFingerprintService, ContentFingerprintService>();
        services.AddSingleton<IBookSimilarityService, BookSimilarityService>();
        services.AddSingleton<ISpacedRepetitionEngine, EasyOneX6SrEngine>();
        services.AddSingleton<IWordLearningService, WordLearningService>();
        services.AddSingleton<IWordbookService, WordbookService>();
        services.AddSingleton<IUserSessionService, UserSessionService>();
        // Translation AI settings and profile resolution are per scope. Any singleton above that
        // needed them would have to create a scope rather than inject them directly.
        services.AddScoped<ITranslationAiSettingsStore, TranslationAiSettingsStore>();
        services.AddScoped<ITranslationAiProfileResolver, TranslationAiProfileResolver>();
        services.AddSingleton<IEasyReadDictionaryProvider, NxNlpDictionaryProvider>();
        // Two dictionary providers are registered, so an enumeration yields
        // NxNlpDictionaryProvider first and then AiDictionaryProvider.
        services.AddSingleton<IEasyReadDictionaryProvider, AiDictionaryProvider>();
        services.AddSingleton<CompositeDictionaryProvider>();
        services.AddSingleton<IEasyReadDictService, EasyReadDictService>();
        services.AddSingleton<IEbookLibService, EbookLibServiceAdapter>();
        services.AddSingleton<IEasyReadContentService, EasyReadContentService>();
        // Fifteen format adapters are registered under one contract. Consumers that enumerate
        // IDocumentFormatAdapter see them in this order, starting with EPUB and ending with CHM.
        services.AddSingleton<IDocumentFormatAdapter, EpubFormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, TxtFormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, HtmlFormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, MarkdownFormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, Fb2FormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, CbzFormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, CbrFormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, PdfFormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, MobiFormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, Azw3FormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, AzwFormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, DocxFormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, DjvuFormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, RtfFormatAdapter>();
        services.AddSingleton<IDocumentFormatAdapter, ChmFormatAdapter>();
        services.AddSingleton<IDocumentFormatRegistry, DocumentFormatRegistry>();

        // The same collection is returned so that calls can be chained.
        return services;
    }

    /// <summary>
    /// Registers Blazor/MAUI Reader Host adapters backed by CyveRel and NxNlp,
    /// together with the host's route assembly provider.
    /// </summary>
    public static IServiceCollection AddNxReaderLibraryReaderHostServices<TRouteAssemblyProvider>(
        this IServiceCollection services)
        where TRouteAssemblyProvider : class, IReaderHostRouteAssemblyProvider
    {
        // The type parameter is the one piece the host picks. The class constraint plus the
        // interface constraint let the container construct it as an ordinary singleton.
        services.AddSingleton<IReaderHostRouteAssemblyProvider, TRouteAssemblyProvider>();

        services.AddScoped<IReaderDigestWorkflow, ReaderDigestWorkflow>();
        services.AddScoped<INlpPluginConfig, CyveRelNlpPluginConfig>();
        services.AddScoped<IReaderTranslationWorkflowFactory, NlpTranslationWorkflowFactory>();

        // These three mappings each create their own singleton. They are separate from the
        // concrete NxReaderLibrary* singletons that AddNxReaderLibrary registers.
        services.AddSingleton<IBookContentProvider, NxReaderLibraryBookContentProvider>();
        services.AddSingleton<IReadingPositionStore, NxReaderLibraryReadingPositionStore>();
        services.AddSingleton<IBookmarkStore, NxReaderLibraryBookmarkStore>();
        services.AddSingleton<IReadProgressStore, CyveRelReadProgressStore>();
        services.AddSingleton<IReaderDigestProvider, CyveRelReaderDigestProvider>();

        // The reader plugins are scoped, so each scope gets its own plugin instances.
        services.AddScoped<IReaderReadAloudPlugin, ReadAloudPlugin>();
        services.AddScoped<IReaderAnnotationPlugin, CyveRelAnnotationPlugin>();
        services.AddScoped<IReaderDictionaryPlugin, CyveRelDictionaryPlugin>();
        services.AddScoped<IReaderWordbookPlugin, CyveRelWordbookPlugin>();
        services.AddScoped<IReaderWordLearningPlugin, CyveRelWordLearningPlugin>();

        // Two loaders share IContentLoader. An enumeration yields WebArticleContentLoader before
        // EbookContentLoader, and a single-service request returns EbookContentLoader.
        services.AddSingleton<IContentLoader, WebArticleContentLoader>();
        services.AddSingleton<IContentLoader, EbookContentLoader>();

        // The collection is returned for chaining, as in AddNxReaderLibrary.
        return services;
    }

}
