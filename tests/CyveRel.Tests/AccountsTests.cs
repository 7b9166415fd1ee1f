using CyveRel.Ebook.Core;
using CyveRel.Services;
using CyveRel.Services.Ebook;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core.Sync;
using NextUI.Identity;
using NextUI.Identity.Local;
using NextUI.Identity.ServerProfile;
using NxReader.Library.Services.Sync;

namespace CyveRel.Tests;

/// <summary>
/// The collection runs these tests one at a time in one temporary data root, because they change
/// the process-wide current user in AppDataPaths.
/// </summary>
[Collection(AppDataCollection.Name)]
public sealed class AccountsTests : IDisposable
{
    // The signed-in user and the local users are dropped after each test, so AppDataCollection's
    // users are not overridden by a stored sign-in.
    public void Dispose()
    {
        // Pooled SQLite connections can keep app.db open, so the pools are cleared first;
        // otherwise the delete can fail where open files are locked.
        SqliteConnection.ClearAllPools();
        File.Delete(AppDataPaths.Combine("app.db"));
        if (Directory.Exists(AppDataPaths.Combine("identity")))
            Directory.Delete(AppDataPaths.Combine("identity"), recursive: true);
    }

    private static Dictionary<string, string?> Profile(string serverUrl) => new()
    {
        ["SyncServer:AuthServerUrl"] = serverUrl,
        ["SyncServer:Realm"] = "nextui-demo",
        ["SyncServer:ClientId"] = "cyverel",
        ["SyncServer:DataServerUrl"] = serverUrl,
    };

    [Fact]
    public async Task TwoLocalUsers_KeepSeparateLibrariesAndFavourites_AndASwitchRaisesUserSwitched()
    {
        // Starting from an unused user keeps data from earlier tests out of the empty-library
        // checks below.
        AppDataCollection.NewUser();
        using var app = TestApp.Create();
        var users = app.Services.GetRequiredService<ILocalUserService>();
        var identity = app.Services.GetRequiredService<IIdentityService>();
        var favorites = app.Services.GetRequiredService<IFavoriteStore>();
        var index = app.Services.GetRequiredService<ILibraryIndexStore>();
        var switches = 0;
        app.Services.GetRequiredService<IUserSessionService>().UserSwitched += () => switches++;
        var ada = await users.CreateUserAsync("Ada");
        var bob = await users.CreateUserAsync("Bob");

        await identity.LoginAsync(ada.UserId);
        // This favourite and the index saved below belong to Ada, because she is the logged-in
        // user at this point.
        await favorites.ToggleFavoriteAsync("b1");
        await index.SaveAsync(new LibraryIndexSnapshot(
            [new BookRecord("b1", "/books/b1.epub", "Alpha", "Ann", "en", "", "", DateTimeOffset.UnixEpoch, null, [])], [], []));
        await identity.LoginAsync(bob.UserId);
        // Logging in also moves AppDataPaths to Bob's folder, so the two empty results below come
        // from Bob's own data.
        Assert.Equal(bob.UserId, AppDataPaths.CurrentUserId);
        Assert.Empty(await favorites.GetFavoritesAsync());
        Assert.Empty((await index.LoadAsync()).Books);

        await identity.LoginAsync(ada.UserId);
        // Logging back in as Ada finds her favourite and book again, so switching users did not
        // overwrite her data.
        Assert.Equal(["b1"], await favorites.GetFavoritesAsync());
        Assert.Equal("b1", Assert.Single((await index.LoadAsync()).Books).Id);
        // Three LoginAsync calls give three switches: Ada, then Bob, then Ada.
        Assert.Equal(3, switches);
    }

    [Fact]
    public async Task BindingAnExistingAccount_StoresTheBinding_AndSwitchesTheSession()
    {
        var (server, url) = await TestApp.StartServersAsync("--SignIn:Users:nextui-demo:ada=pw1");
        await using var _ = server;
        using var app = TestApp.Create(Profile(url));

        var result = await app.Services.GetRequiredService<IRemoteIdentityBindingService>().BindExistingAccountAsync("ada", "pw1");

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(result.LocalUserId, app.Services.GetRequiredService<IIdentityService>().CurrentUser.UserId);
        Assert.Equal(result.LocalUserId, AppDataPaths.CurrentUserId);
        var profile = await app.Services.GetRequiredService<IServerProfileService>().GetActiveProfileAsync();
        var binding = await app.Services.GetRequiredService<ILocalUserService>()
            .GetRemoteBindingAsync(result.LocalUserId!, RemoteSyncServerKey.Create(profile!));
        Assert.Equal("ada", binding!.RemoteUsername);
        Assert.Equal(result.SyncUserId, binding.CanonicalSyncUserId);
        Assert.False(string.IsNullOrEmpty(binding.RefreshToken));
    }

    [Fact]
    public async Task AWrongPassword_GivesTheServersErrorText()
    {
        var (server, url) = await TestApp.StartServersAsync("--SignIn:Users:nextui-demo:ada=pw1");
        await using var _ = server;
        using var app = TestApp.Create(Profile(url));

        var result = await app.Services.GetRequiredService<IRemoteIdentityBindingService>().BindExistingAccountAsync("ada", "wrong");

        Assert.False(result.Success);
        Assert.Equal("Invalid user credentials", result.ErrorMessage);
    }

    [Fact]
    public async Task CreatingAnAccountOnTheServer_ThenBindsIt()
    {
        var (server, url) = await TestApp.StartServersAsync();
        await using var _ = server;
        using var app = TestApp.Create(Profile(url));
        var binding = app.Services.GetRequiredService<IRemoteIdentityBindingService>();
        Assert.True((await binding.GetBindingAvailabilityAsync()).CanSignUp);

        var result = await binding.CreateAndBindAccountAsync(new RemoteIdentityRegistrationRequest
        {
            Username = "grace", Password = "pw2", Email = "grace@example.test", DisplayName = "Grace Hopper"
        });

        Assert.True(result.Success, result.ErrorMessage);
        var user = await app.Services.GetRequiredService<ILocalUserService>().GetUserAsync(result.LocalUserId!);
        // The display name and email from the registration request are copied onto the new local
        // user.
        Assert.Equal("Grace Hopper", user!.DisplayName);
        Assert.Equal("grace@example.test", user.Email);
    }

    [Fact]
    public async Task TheAccessTokenProvider_RefreshesWithTheStoredToken_KeepsARotatedOne_AndDropsARefusedOne()
    {
        var (server, url) = await TestApp.StartServersAsync("--SignIn:Users:nextui-demo:ada=pw1");
        await using var _ = server;
        using var app = TestApp.Create(Profile(url));
        var bound = await app.Services.GetRequiredService<IRemoteIdentityBindingService>().BindExistingAccountAsync("ada", "pw1");
        var users = app.Services.GetRequiredService<ILocalUserService>();
        var cache = app.Services.GetRequiredService<RemoteSyncAccessTokenCache>();
        var provider = app.Services.GetRequiredService<ISyncAccessTokenProvider>();
        var profile = await app.Services.GetRequiredService<IServerProfileService>().GetActiveProfileAsync();
        var serverKey = RemoteSyncServerKey.Create(profile!);
        // This token comes from the bind's password grant and is kept for comparison.
        var firstRefreshToken = (await users.GetRemoteBindingAsync(bound.LocalUserId!, serverKey))!.RefreshToken;

        // Removing the cached access token makes the provider use the stored refresh token.
        cache.Remove(bound.LocalUserId!, serverKey, bound.SyncUserId);
        Assert.NotNull(await provider.GetAccessTokenAsync());
        var rotated = (await users.GetRemoteBindingAsync(bound.LocalUserId!, serverKey))!.RefreshToken;
        Assert.NotEqual(firstRefreshToken, rotated);

        // The stand-in takes each refresh token once, so a second refresh works only with the kept one.
        cache.Remove(bound.LocalUserId!, serverKey, bound.SyncUserId);
        Assert.NotNull(await provider.GetAccessTokenAsync());

        // A token about to expire is refreshed; a refused refresh drops it.
        await users.UpdateUserAsync(bound.LocalUserId!, user => user.RemoteBindings[serverKey].RefreshToken = "refused");
        cache.Store(bound.LocalUserId!, serverKey, "expiring", DateTimeOffset.UtcNow.AddSeconds(30), bound.SyncUserId);
        Assert.Null(await provider.GetAccessTokenAsync());
        Assert.Empty(cache.GetCacheKeysSnapshot());
    }
}
