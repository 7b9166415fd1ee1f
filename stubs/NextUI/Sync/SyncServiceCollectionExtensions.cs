// Stand-in for NextUI.Sync's registration entry: sync options, the engine, the default database
// accessor, the log store, the status service and the syncable entity list.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NextUI.Core.Sync;
using NextUI.Sync.Engine;
using NextUI.Sync.Services;
using NextUI.Sync.Storage;

namespace NextUI.Sync;

public sealed class SyncOptions
{
    /// <summary>
    /// The server-side namespace the synced tables live in.
    /// </summary>
    public string Namespace { get; set; } = string.Empty;
}

/// <summary>
/// One syncable entity type whose table the sync storage keeps.
/// </summary>
public sealed record SyncableEntityRegistration(Type EntityType);

public static class SyncServiceCollectionExtensions
{
    public static IServiceCollection AddNextUISync(this IServiceCollection services, Action<SyncOptions> configure)
    {
        var options = new SyncOptions();
        configure(options);
        services.TryAddSingleton(options);
        services.TryAddSingleton<ISyncEngine, SyncEngine>();
        services.TryAddSingleton<ISyncableDbContextAccessor, DefaultSyncableDbContextAccessor>();
        services.TryAddSingleton<SyncLogStore>();
        services.TryAddSingleton<ISyncStatusService>(sp => sp.GetRequiredService<SyncStatusService>());
        return services;
    }

    public static IServiceCollection AddSyncableEntity<T>(this IServiceCollection services) where T : SyncableEntity, new()
    {
        services.AddSingleton(new SyncableEntityRegistration(typeof(T)));
        return services;
    }
}
