/*
 * Registers the Library's sync stack in one call: runtime options, the NextUI.Sync engine, a
 * per-user DbContext accessor, the Library entity types, the user-state bridge, content resolution
 * and projection services, the access-token provider and a status service. Most registrations use
 * TryAdd, so a service registered earlier for the same type is kept. Replace is used for the
 * DbContext accessor and ISyncStatusService, swapping whatever registration already exists. The
 * runtime options are built and configured before AddNextUISync so that their Namespace can be
 * copied into SyncOptions.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NextUI.Core.Sync;
using NextUI.Identity;
using NextUI.Sync;
using NextUI.Sync.Engine;
using NextUI.Sync.Services;
using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Library 接入 NextUI.Sync 的统一 DI 入口。
/// </summary>
public static class NxReaderLibrarySyncServiceCollectionExtensions
{
    /// <summary>
    /// 注册 Library 同步基础设施与 Library 自己的 syncable entity。
    /// </summary>
    public static IServiceCollection AddNxReaderLibrarySync(
        this IServiceCollection services,
        Action<SyncOptions>? configure = null,
        Action<LibrarySyncRuntimeOptions>? configureLibrarySync = null)
    {
        // 1. 先把 Library 专属的同步实体、绑定、投影服务和状态托管接进统一 Sync 架构。
        // 这是整个 Library 远程同步能力的 DI 根入口。
        var librarySyncOptions = new LibrarySyncRuntimeOptions();
        configureLibrarySync?.Invoke(librarySyncOptions);
        // The options object is configured eagerly so that step 2 can read its Namespace. If
        // LibrarySyncRuntimeOptions was already registered, that registration is kept and this
        // instance only supplies the namespace.
        services.TryAddSingleton(librarySyncOptions);

        // 2. 注册框架级 Sync Engine、调度器、队列和状态服务。
        services.AddNextUISync(options =>
        {
            options.Namespace = librarySyncOptions.Namespace;
            // The caller's configure runs after the namespace copy, so it may override
            // SyncOptions.Namespace.
            configure?.Invoke(options);
        });

        // 3. 用按用户 DbContext 访问器替换默认实现，让 Library 数据写库自动与用户空间对齐。
        services.Replace(ServiceDescriptor.Singleton<ISyncableDbContextAccessor, CurrentUserSyncableDbContextAccessor>());

        // 4. 把 Library 的全部 syncable 表显式登记到 Core 扫描器。
        services.AddSyncableEntity<LibraryContentItemEntity>();
        // Each entity type has its own call, so a table not listed here is not registered by this
        // method.
        services.AddSyncableEntity<LibraryContentSignatureEntity>();
        services.AddSyncableEntity<LibraryEntryEntity>();
        services.AddSyncableEntity<ReadingProgressSyncEntity>();
        services.AddSyncableEntity<ReadingBookmarkSyncEntity>();
        services.AddSyncableEntity<FavoriteSyncEntity>();
        services.AddSyncableEntity<LibraryCollectionSyncEntity>();
        services.AddSyncableEntity<LibraryCollectionItemSyncEntity>();
        services.AddSyncableEntity<ContentBindingSyncEntity>();
        services.AddSyncableEntity<LibrarySourceSyncEntity>();

        // 5. 提供当前用户状态桥接，不直接依赖 Reader UI 组件实现。
        services.TryAddSingleton<LibrarySyncUserStateBridge>();
        // All four interfaces resolve to the same bridge singleton, so a Notify call on it is seen
        // by every consumer of these interfaces. Where an interface was registered earlier, TryAdd
        // leaves it on that registration instead.
        services.TryAddSingleton<ICurrentUserProvider>(sp => sp.GetRequiredService<LibrarySyncUserStateBridge>());
        services.TryAddSingleton<ISyncUserIdProvider>(sp => sp.GetRequiredService<LibrarySyncUserStateBridge>());
        services.TryAddSingleton<ICurrentUserStateNotifier>(sp => sp.GetRequiredService<LibrarySyncUserStateBridge>());
        services.TryAddSingleton<ISyncUserStateBridge>(sp => sp.GetRequiredService<LibrarySyncUserStateBridge>());

        services.TryAddScoped<LibrarySyncShellStateCoordinator>();

        // 6. 同步内容解析和投影/物化服务。
        // ReaderSyncContentResolver 负责从 IBookContentProvider 构建 ReaderSyncContentDescriptor。
        services.TryAddSingleton<ILibraryContentIdentityService, LibraryContentIdentityService>();
        services.TryAddSingleton<IReaderSyncContentResolver, ReaderSyncContentResolver>();
        services.TryAddSingleton<ILibrarySourceLocationResolver, LibrarySourceLocationResolver>();
        services.TryAddSingleton<ILibrarySyncShadowStore, JsonLibrarySyncShadowStore>();
        services.TryAddSingleton<ILibrarySyncStateInspector, LibrarySyncStateInspector>();
        services.TryAddSingleton<ILibrarySyncProjectionService, LibrarySyncProjectionService>();
        services.TryAddSingleton<ILibrarySyncMaterializationService, LibrarySyncMaterializationService>();

        // 7. 远程同步 Cookie 缓存注入
        services.TryAddSingleton<RemoteSyncAccessTokenCache>();
        services.TryAddSingleton<NextUI.Core.Sync.ISyncAccessTokenProvider, RemoteBindingSyncAccessTokenProvider>();

        // 8. 用 Library 自己的状态渠道件替换默认 SyncStatusService，避免多个组件直接抢占状态事件。
        services.TryAddSingleton(sp =>
            new SyncStatusService(
                sp.GetRequiredService<ISyncEngine>(),
                sp.GetRequiredService<ICurrentUserProvider>(),
                sp.GetService<SyncLogStore>(),
                sp.GetService<ISyncableDbContextAccessor>()));
        // The concrete SyncStatusService above is built by a factory in which GetService yields
        // null for an unregistered log store or accessor rather than throwing.
        services.TryAddSingleton<LibrarySyncStatusService>();
        // Resolving ISyncStatusService now yields the LibrarySyncStatusService singleton in place
        // of any earlier registration.
        services.Replace(ServiceDescriptor.Singleton<ISyncStatusService>(sp => sp.GetRequiredService<LibrarySyncStatusService>()));

        return services;
    }
}
