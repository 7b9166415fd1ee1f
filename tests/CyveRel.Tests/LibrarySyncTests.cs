/*
 * Runs two copies of the app, called devices, against a sync server that TestApp starts with one
 * account. It checks what a manual sync carries between them: favorites, reading positions,
 * bookmarks, collections and web articles, plus their removals. It also checks that a fresh
 * device's first sync does not wipe the other device's state, that sync stays local with no server
 * profile, and that a switch to an unbound local user stops sync. The process has only one app
 * data folder, so Device swaps its app.db and identity folder in and out of that folder, and any
 * step that reads or writes a device's data must call Use first. Changes reach the other device
 * only in order: the changing device syncs, then the other one syncs.
 */
using CyveRel.Services;
using CyveRel.Services.Ebook;
using CyveRel.Services.WebReader;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core.Sync;
using NextUI.Identity;
using NextUI.Identity.Local;
using NextUI.Sync.Engine;
using NextUI.Sync.Services;
using NxReader.Library.Services.Sync;

namespace CyveRel.Tests;

[Collection(AppDataCollection.Name)]
public sealed class LibrarySyncTests
{
    [Fact]
    public async Task Sync_CarriesBookStateAndRemovalsBetweenDevices()
    {
        // The argument defines the account the devices sign in to, in the realm that Device
        // configures.
        var (server, serverUrl) = await TestApp.StartServersAsync("--SignIn:Users:nextui-demo:ada=pw");
        // Disposing the returned handle at the end of the test stops the servers.
        await using var _ = server;
        await using var a = await Device.SignedInAsync(serverUrl);
        await using var b = await Device.SignedInAsync(serverUrl);
        // Both devices import the same bytes, and each gives the book its own id. The assertions
        // on B use bookB, so state set on bookA has to be matched to B's copy of the book.
        var epub = BuildEpub("Sync Test Book");

        var bookA = await a.ImportAsync(epub);
        var bookB = await b.ImportAsync(epub);
        // ImportAsync on B left B's files in place, so A has to be put back before its services
        // touch data.
        a.Use();
        var library = a.Get<IEbookLibraryService>();
        // The first toggle adds the book to favorites; the same call later removes it.
        await a.Get<IFavoriteStore>().ToggleFavoriteAsync(bookA);
        await library.SetReadingPositionAsync(bookA, 1, "/4/2");
        await library.AddBookmarkAsync(bookA, 1, "/4/6", "a note");
        var collection = await a.Get<ICollectionService>().CreateCollectionAsync("Shelf", "#ff0000", null);
        await a.Get<ICollectionService>().AddBookToCollectionAsync(collection.Id, bookA);
        Assert.True((await a.SyncAsync()).Success);

        // B syncs after A has pushed, so this sync pulls A's changes.
        var first = await b.SyncAsync();

        Assert.True(first.Success, first.ErrorMessage);
        b.Use();
        Assert.Contains(bookB, await b.Get<IFavoriteStore>().GetFavoritesAsync());
        var position = await b.Get<IEbookLibraryService>().GetReadingPositionAsync(bookB);
        // Checks that both the chapter index and the CFI arrive, not just the chapter.
        Assert.Equal((1, "/4/2"), (position!.ChapterIndex, position.Cfi));
        Assert.Equal("a note", Assert.Single(await b.Get<IEbookLibraryService>().ListBookmarksAsync(bookB)).Note);
        var shelf = Assert.Single(await b.Get<ICollectionService>().ListCollectionsAsync(), c => c.Name == "Shelf");
        // The collection member is B's id for the book, not A's id.
        Assert.Equal([bookB], shelf.BookIds);

        // A removal on one device removes it on the other.
        a.Use();
        // The second toggle removes the favorite, and the removal has to be pushed as a change of
        // its own.
        await a.Get<IFavoriteStore>().ToggleFavoriteAsync(bookA);
        Assert.True((await a.SyncAsync()).Success);
        Assert.True((await b.SyncAsync()).Success);
        b.Use();
        Assert.DoesNotContain(bookB, await b.Get<IFavoriteStore>().GetFavoritesAsync());
    }

    [Fact]
    public async Task Sync_CarriesWebArticlesAndCollections()
    {
        var (server, serverUrl) = await TestApp.StartServersAsync("--SignIn:Users:nextui-demo:ada=pw");
        await using var _ = server;
        await using var a = await Device.SignedInAsync(serverUrl);
        await using var b = await Device.SignedInAsync(serverUrl);
        a.Use();
        var web = a.Get<IWebReaderService>();
        // Both the service and the store are used after this initialization, on each device.
        await web.InitializeAsync();
        var article = new WebArticle("art-1", "https://example.org/story", "A story", "Ann", "Example", "Once", "en", "",
            DateTimeOffset.UtcNow, "<p>Once upon a time.</p>");
        // Saved through the store directly, so the sync has to pick up articles that were not
        // added through the reader service.
        await a.Get<IWebArticleStore>().SaveArticleAsync(article);
        var reading = await web.CreateCollectionAsync("Reading", "#00ff00");
        await web.AddToCollectionAsync(reading.Id, article.Id);
        Assert.True((await a.SyncAsync()).Success);

        Assert.True((await b.SyncAsync()).Success);

        b.Use();
        var webB = b.Get<IWebReaderService>();
        await webB.InitializeAsync();
        // B started empty, so exactly one article proves the pull and that nothing was duplicated.
        var pulled = Assert.Single(await webB.ListArticlesAsync());
        Assert.Equal(("A story", "<p>Once upon a time.</p>"), (pulled.Title, pulled.ContentHtml));
        var collectionB = Assert.Single(await webB.ListCollectionsAsync());
        Assert.Equal("Reading", collectionB.Name);
        // The collection on B must point at the pulled article's id.
        Assert.Equal(pulled.Id, Assert.Single(await webB.GetCollectionArticlesAsync(collectionB.Id)).Id);

        a.Use();
        // The web service was resolved from A's factory earlier; A's files have to be in place
        // again before it deletes.
        await web.DeleteArticleAsync(article.Id);
        Assert.True((await a.SyncAsync()).Success);
        Assert.True((await b.SyncAsync()).Success);
        b.Use();
        // The deletion made on A reaches B only after A pushes and B pulls.
        Assert.Empty(await webB.ListArticlesAsync());
    }

    [Fact]
    public async Task FirstSync_OnEmptyDevice_PullsBeforeItProjects()
    {
        var (server, serverUrl) = await TestApp.StartServersAsync("--SignIn:Users:nextui-demo:ada=pw");
        await using var _ = server;
        await using var a = await Device.SignedInAsync(serverUrl);
        await using var b = await Device.SignedInAsync(serverUrl);
        var bookA = await a.ImportAsync(BuildEpub("Kept Book"));
        a.Use();
        await a.Get<IFavoriteStore>().ToggleFavoriteAsync(bookA);
        Assert.True((await a.SyncAsync()).Success);

        // B has nothing yet: its first sync must not push the removal of A's library.
        Assert.True((await b.SyncAsync()).Success);
        // A syncs once more after B's first sync; if B had pushed an empty library as removals, A
        // would lose the favorite here.
        Assert.True((await a.SyncAsync()).Success);

        a.Use();
        Assert.Contains(bookA, await a.Get<IFavoriteStore>().GetFavoritesAsync());
    }

    [Fact]
    public async Task Sync_WithNoServerProfile_StaysLocalAndSaysSo()
    {
        // With no server URL, the factory gets no sync settings at all.
        await using var device = new Device(serverUrl: null);

        var result = await device.SyncAsync();

        // Having no server is not a failure: the result reports success, zero pushed and zero
        // pulled items, and gives the reason in ErrorMessage.
        Assert.True(result.Success);
        Assert.Equal((0, 0), (result.PushedCount, result.PulledCount));
        Assert.Equal(SyncEngine.NoServerReason, result.ErrorMessage);
    }

    [Fact]
    public async Task AfterASwitchToAnUnboundUser_SyncStaysLocal_UntilTheBoundUserIsBack()
    {
        var (server, serverUrl) = await TestApp.StartServersAsync("--SignIn:Users:nextui-demo:ada=pw");
        await using var _ = server;
        await using var device = await Device.SignedInAsync(serverUrl);
        var identity = device.Get<IIdentityService>();
        // The bound user's id is kept before switching away, so the test can log back in as that
        // user.
        var ada = identity.CurrentUser.UserId;
        // A new local user that is never bound to a server account.
        var bob = await device.Get<ILocalUserService>().CreateUserAsync("Bob");

        // As the shell does on UserSwitched.
        async Task SwitchAsync(string userId)
        {
            await identity.LoginAsync(userId);
            // The coordinator is resolved from a new scope that is disposed after the refresh.
            using var scope = device.Get<IServiceScopeFactory>().CreateScope();
            await scope.ServiceProvider.GetRequiredService<LibrarySyncShellStateCoordinator>().RefreshAsync(identity.CurrentUser);
        }

        await SwitchAsync(bob.UserId);
        // While the unbound user is active, the sync reports the not-signed-in reason instead of
        // reaching the server.
        Assert.Equal(SyncStatusService.NotSignedInReason, (await device.SyncAsync()).ErrorMessage);
        await SwitchAsync(ada);
        var back = await device.SyncAsync();
        Assert.True(back.Success);
        // After the switch back, the sync succeeds with no reason at all, so the binding is found
        // again.
        Assert.Null(back.ErrorMessage);
    }

    /// <summary>
    /// One device: the program's composition with the stand-in servers as its sync server, signed in
    /// to the account "ada" through the account binding, as /account does. The test process has one
    /// data folder, so a device keeps its sign-in (app.db and the identity folder) aside while the
    /// other one is in use.
    /// </summary>
    private sealed class Device : IAsyncDisposable
    {
        /// <summary>
        /// The device whose app.db and identity folder are currently in the shared data folder;
        /// every other device keeps its files in its own aside folder.
        /// </summary>
        private static Device? _inUse;
        private readonly WebApplicationFactory<Program> _factory;
        /// <summary>
        /// A private temp folder that holds this device's files while another device is in use; it
        /// is deleted on dispose.
        /// </summary>
        private readonly string _aside = Directory.CreateTempSubdirectory("cyverel-device-").FullName;

        public Device(string? serverUrl)
        {
            // The auth server and the data server are the same URL.
            _factory = TestApp.Create(serverUrl is null ? null : new Dictionary<string, string?>
            {
                ["SyncServer:AuthServerUrl"] = serverUrl,
                ["SyncServer:Realm"] = "nextui-demo",
                ["SyncServer:ClientId"] = "cyverel",
                ["SyncServer:DataServerUrl"] = serverUrl,
            });
            // Moves the previous device's files aside. This device's aside folder is still empty,
            // so nothing is moved in.
            Use();
            // Runs after the previous device's files are out of the way, so the new user belongs
            // to this device only.
            AppDataCollection.NewUser();
        }

        public static async Task<Device> SignedInAsync(string serverUrl)
        {
            var device = new Device(serverUrl);
            // Binds the device to the server account; the device is returned only if the binding
            // succeeds.
            var result = await device.Get<IRemoteIdentityBindingService>().BindExistingAccountAsync("ada", "pw");
            Assert.True(result.Success, result.ErrorMessage);
            return device;
        }

        public void Use()
        {
            // Already in place, so nothing is moved.
            if (_inUse == this) return;
            // The current device's files have to leave first, or the moves below would collide
            // with them.
            _inUse?.Move(toAside: true);
            Move(toAside: false);
            _inUse = this;
        }

        private void Move(bool toAside)
        {
            // Pooled SQLite connections keep app.db open, so they are released before the file is
            // moved.
            SqliteConnection.ClearAllPools();
            foreach (var name in new[] { "app.db", "identity" })
            {
                // Moving aside goes from the data folder to _aside; moving back goes the other
                // way.
                var (from, to) = toAside ? (AppDataPaths.Combine(name), Path.Combine(_aside, name)) : (Path.Combine(_aside, name), AppDataPaths.Combine(name));
                // app.db is a file and identity is a folder; a name that is missing on the source
                // side is skipped.
                if (File.Exists(from)) File.Move(from, to);
                if (Directory.Exists(from)) Directory.Move(from, to);
            }
        }

        /// <summary>
        /// Does not call Use; callers put this device's files in place before a resolved service
        /// reads or writes data.
        /// </summary>
        public T Get<T>() where T : notnull => _factory.Services.GetRequiredService<T>();

        public async Task<string> ImportAsync(byte[] file)
        {
            Use();
            // The same file name is written on every import, overwriting the previous file in the
            // user folder.
            var path = AppDataPaths.CombineUser("book.epub");
            await File.WriteAllBytesAsync(path, file);
            var result = await Get<IEbookLibraryService>().ImportBookFromPathAsync(path);
            return result.Book!.Id;
        }

        public Task<SyncResult> SyncAsync()
        {
            Use();
            return Get<ISyncStatusService>().ManualSyncAsync();
        }

        public async ValueTask DisposeAsync()
        {
            // The sign-in is dropped, so a stored one does not override AppDataCollection.NewUser().
            if (_inUse == this) Move(toAside: true);
            if (_inUse == this) _inUse = null;
            Directory.Delete(_aside, recursive: true);
            await _factory.DisposeAsync();
        }
    }

    /// <summary>
    /// The identifier comes from the title's string hash. .NET randomizes string hashes per process
    /// but keeps them fixed within it, so every call in one run gives the same identifier for the
    /// same title.
    /// </summary>
    private static byte[] BuildEpub(string title) =>
        File.ReadAllBytes(TestBooks.Epub(Path.Combine(TestBooks.NewFolder(), "book.epub"), $"""<?xml version="1.0"?><package xmlns="http://www.idpf.org/2007/opf" version="3.0" unique-identifier="id"><metadata xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:identifier id="id">urn:uuid:{title.GetHashCode():x}</dc:identifier><dc:title>{title}</dc:title><dc:creator>Test Author</dc:creator><dc:language>en</dc:language></metadata><manifest><item id="c1" href="c1.xhtml" media-type="application/xhtml+xml"/><item id="c2" href="c2.xhtml" media-type="application/xhtml+xml"/></manifest><spine><itemref idref="c1"/><itemref idref="c2"/></spine></package>""",
            ("c1.xhtml", """<html xmlns="http://www.w3.org/1999/xhtml"><head><title>One</title></head><body><p>Chapter one.</p></body></html>"""),
            ("c2.xhtml", """<html xmlns="http://www.w3.org/1999/xhtml"><head><title>Two</title></head><body><p>Chapter two.</p></body></html>""")));
}
