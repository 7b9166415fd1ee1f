/*
 * Tests the ebook library through the app composition. Books are written in each supported format
 * and imported, and then rendered, bookmarked, collected, favourited and browsed. Each test
 * instance gets a new user, a new app factory and a test folder, and ImportAsync is the common way
 * in, failing with the import's message. Some tests call the JSON stores directly to check their
 * behaviour under concurrent use, under file locks and across saves of the whole library snapshot.
 * The Blazor tests render components with bUnit against services from an app scope.
 */
using System.Text.RegularExpressions;
using Bunit;
using CyveRel.Components.Pages;
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook;
using CyveRel.Services.Ebook.Import;
using CyveRel.Services.LocalLibrary;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using NxReader.Core.Contracts;

namespace CyveRel.Tests;

[Collection(AppDataCollection.Name)]
public sealed class MyLibraryTests : IDisposable
{
    /// <summary>
    /// A new factory for each test instance, so no library state carries over between tests.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory = TestApp.Create();
    private readonly string _folder = TestBooks.NewFolder();

    /// <summary>
    /// Runs once for each test, because xUnit builds a new instance per test.
    /// </summary>
    public MyLibraryTests() => AppDataCollection.NewUser();

    public void Dispose() => _factory.Dispose();

    /// <summary>
    /// Resolves from the root provider, so repeated calls in a test get the same singletons.
    /// </summary>
    private T Get<T>() where T : notnull => _factory.Services.GetRequiredService<T>();

    /// <summary>
    /// Writes a book with the body text "Hello world" and imports it. A failed import stops the
    /// test with its message, and a success returns the stored record.
    /// </summary>
    private async Task<BookRecord> ImportAsync(string ext = "epub", string title = "Dune", string author = "Frank Herbert")
    {
        var result = await Get<IEbookLibraryService>().ImportBookFromPathAsync(
            TestBooks.Write(_folder, ext, title, author, "Hello world"));
        Assert.True(result.Success, result.Message);
        return result.Book!;
    }

    [Theory]
    [InlineData("epub", "Hello world")]
    [InlineData("txt", "Hello world")]
    [InlineData("html", "Hello world")]
    [InlineData("md", "Hello world")]
    [InlineData("fb2", "Hello world")]
    [InlineData("docx", "Hello world")]
    [InlineData("rtf", "Hello world 文")]
    [InlineData("mobi", "Hello world 文")]
    [InlineData("azw", "Hello world —")]
    [InlineData("azw3", "Hello world 文")]
    [InlineData("cbz", "<img src=\"data:image/png;base64,")]
    [InlineData("pdf", "type=\"application/pdf\"")]
    [InlineData("djvu", "DJVU")]
    public async Task Import_EachFormat_RendersItsFirstChapter(string ext, string expected)
    {
        // The AZW book is in code page 1252, its title too.
        var book = await ImportAsync(ext, ext is "azw" ? "Düne" : "Dune");

        using var scope = _factory.Services.CreateScope();
        // Chapter 0 is rendered through the reader's content resolver for the "ebook" source.
        var html = (await scope.ServiceProvider.GetRequiredService<IReaderShellContentResolver>().LoadAsync("ebook", book.Id, 0))!.Content.Html;

        Assert.Contains(expected, html);
        if (ext is "cbz")
            Assert.Contains($"src=\"data:image/png;base64,{Convert.ToBase64String(TestBooks.Png)}\"", html);
        if (ext is "pdf")
        {
            // The regex takes the address of the embedded object. Fetching it must return the
            // original file's bytes as application/pdf.
            var file = await _factory.CreateClient().GetAsync(Regex.Match(html, "<object data=\"([^\"]+)\"").Groups[1].Value);
            Assert.Equal("application/pdf", file.Content.Headers.ContentType?.MediaType);
            Assert.Equal(await File.ReadAllBytesAsync(book.FilePath), await file.Content.ReadAsByteArrayAsync());
        }
        if (ext is "rtf")
            Assert.DoesNotContain("504b", html);
        if (ext is "epub")
            Assert.Contains("color: teal", await Get<IEbookLibraryService>().GetChapterCssAsync(book.Id, 0));
        // Titles are checked only for these formats, and the other formats' titles are not
        // asserted.
        if (ext is "epub" or "txt" or "md" or "fb2" or "docx" or "mobi" or "azw" or "pdf")
            Assert.Equal(ext is "azw" ? "Düne" : "Dune", book.Title);
    }

    [Fact]
    public async Task Import_Covers_OneFilePerBook()
    {
        var first = await ImportAsync("cbz", "One");
        var second = await ImportAsync("cbz", "Two");

        Assert.NotNull(first.CoverImagePath);
        // Each book gets its own cover file, even from the same format.
        Assert.NotEqual(first.CoverImagePath, second.CoverImagePath);
    }

    [Fact]
    public async Task Import_UnsupportedMissingOrRepeated()
    {
        var library = Get<IEbookLibraryService>();
        var first = await ImportAsync();

        // No file of this name is written, and the extension is not supported, so the import
        // fails.
        var unsupported = await library.ImportBookFromPathAsync(Path.Combine(_folder, "a.xyz"));
        // Importing a file that is already in the library succeeds and returns the existing record
        // instead of adding a new one.
        var repeat = await library.ImportBookFromPathAsync(first.FilePath);
        // A folder that does not exist imports nothing and reports an error instead of throwing.
        var missing = await Get<IEbookImportService>().ImportDirectoryAsync(Path.Combine(_folder, "none"), false);

        Assert.False(unsupported.Success);
        Assert.True(repeat.Success);
        Assert.Equal(first.Id, repeat.Book!.Id);
        Assert.Single(await library.ListBooksAsync());
        Assert.Equal(0, missing.Imported);
        Assert.NotEmpty(missing.Errors);
    }

    [Fact]
    public async Task ImportService_ImportsAFolder()
    {
        TestBooks.Write(_folder, "txt", "One", "A", "Hello");
        TestBooks.Write(_folder, "fb2", "Two", "B", "Hello");

        var result = await Get<IEbookImportService>().ImportDirectoryAsync(_folder, recursive: false);
        var again = await Get<IEbookImportService>().ImportDirectoryAsync(_folder, recursive: false);

        Assert.Equal((2, 0), (result.Imported, result.Failed));
        // The second run finds both books already imported and skips them.
        Assert.Equal((0, 2), (again.Imported, again.Skipped));
    }

    [Fact]
    public async Task ReadingPositionAndBookmarks_AreKept()
    {
        var library = Get<IEbookLibraryService>();
        var book = await ImportAsync();

        await library.SetReadingPositionAsync(book.Id, 0, "/4/2");
        await library.AddBookmarkAsync(book.Id, 0, "/4/2", "first");
        // The same location with surrounding spaces replaces the first bookmark's note rather than
        // adding a second bookmark.
        await library.AddBookmarkAsync(book.Id, 0, " /4/2 ", "again");
        await library.UpdateBookAsync(book.Id, "Dune II", "Frank Herbert", "en", null);

        var position = await library.GetReadingPositionAsync(book.Id);
        var bookmark = Assert.Single(await library.ListBookmarksAsync(book.Id));
        Assert.Equal("/4/2", position!.Cfi);
        Assert.Equal("again", bookmark.Note);
        Assert.Equal("Dune II", (await library.GetBookAsync(book.Id))!.Title);
        // LastOpenedAt is set after the calls above.
        Assert.NotNull((await library.GetBookAsync(book.Id))!.LastOpenedAt);
    }

    [Fact]
    public async Task Collection_CreatedFilledRecolouredDeleted_SurvivesLibrarySaves()
    {
        var library = Get<IEbookLibraryService>();
        var collections = Get<ICollectionService>();
        var book = await ImportAsync();
        await library.ListBooksAsync();

        var created = await collections.CreateCollectionAsync("Sci-fi", "#4CAF50", "my-library");
        await collections.AddBookToCollectionAsync(created.Id, book.Id);
        await collections.UpdateCollectionColorAsync(created.Id, "#FF0000");
        // The library saves its whole snapshot: the collection must be in it.
        await library.SetReadingPositionAsync(book.Id, 0, null);

        var kept = await collections.GetCollectionAsync(created.Id);
        Assert.Equal("#FF0000", kept!.Color);
        Assert.Equal([book.Id], (await collections.GetCollectionBooksAsync(created.Id)).Select(b => b.Id));

        await collections.RemoveBookFromCollectionAsync(created.Id, book.Id);
        // Any library save would do. The removal must not be undone when the library writes its
        // snapshot.
        await library.AddBookmarkAsync(book.Id, 0, "/2", null);
        Assert.Empty(await collections.GetCollectionBooksAsync(created.Id));

        Assert.True(await collections.DeleteCollectionAsync(created.Id));
        // Another library save after the delete checks that the deleted collection does not come
        // back.
        await library.SetReadingPositionAsync(book.Id, 0, null);
        Assert.Null(await collections.GetCollectionAsync(created.Id));
    }

    [Fact]
    public async Task JsonIndexStore_ConcurrentCollectionChanges_AreAllKept()
    {
        var store = new JsonLibraryIndexStore();
        // Seeds one empty user collection with the id "c".
        await store.SaveAsync(LibraryIndexSnapshot.Empty with { Collections = [new("c", "Shelf", null, BookCollectionKind.User, null, DateTimeOffset.UtcNow, [])] });

        // 20 parallel adds to the same collection. All of them must be stored, with none lost to
        // an overlapping read and write.
        await Task.WhenAll(Enumerable.Range(0, 20).Select(i => Task.Run(() => store.AddCollectionBookAsync("c", $"book-{i}"))));

        Assert.Equal(20, (await store.LoadAsync()).Collections!.Single().BookIds.Count);
    }

    [Fact]
    public async Task SmartBundlesCollection_ListsBundleTitles()
    {
        await ImportAsync(title: "Dune");
        var bundle = await ImportAsync("txt", "Sherlock Holmes Complete Collection");

        var books = await Get<ICollectionService>().GetCollectionBooksAsync("smart:bundles");

        // Only the title with "Complete Collection" is listed by the smart bundles collection, and
        // the ordinary title is left out.
        Assert.Equal([bundle.Id], books.Select(b => b.Id));
    }

    [Fact]
    public async Task Favorite_Toggled()
    {
        var favorites = Get<IFavoriteStore>();
        var book = await ImportAsync();

        await favorites.ToggleFavoriteAsync(book.Id);
        // A library save after the toggle must not wipe the favourite.
        await Get<IEbookLibraryService>().SetReadingPositionAsync(book.Id, 0, null);
        Assert.Contains(book.Id, await favorites.GetFavoritesAsync());

        await favorites.ToggleFavoriteAsync(book.Id);
        Assert.DoesNotContain(book.Id, await favorites.GetFavoritesAsync());

        // A read that fails while the file is held elsewhere caches nothing, so the next toggle
        // keeps the stored favourites.
        var path = Path.Combine(_folder, "favorites.json");
        // The first store writes the file holding "kept".
        await new JsonFavoriteStore(path).ToggleFavoriteAsync("kept");
        var store = new JsonFavoriteStore(path);
        // FileShare.None locks the file, so the read fails with an IOException.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await Assert.ThrowsAnyAsync<IOException>(() => store.GetFavoritesAsync());
        // After the lock is released, the toggle adds the book to what is on disk and does not
        // overwrite it.
        await store.ToggleFavoriteAsync(book.Id);
        Assert.True((await new JsonFavoriteStore(path).GetFavoritesAsync()).SetEquals(["kept", book.Id]));
    }

    [Fact]
    public async Task Browse_ListsAGroupAndItsBooks()
    {
        var library = Get<IEbookLibraryService>();
        var book = await ImportAsync();
        await ImportAsync("txt", "Other", "Nobody");

        // Lists author groups with no search text, up to 50 from offset 0.
        var groups = await library.ListGroupsAsync(BrowseDimension.Author, null, 50, 0);
        var books = await library.ListBooksByGroupAsync(BrowseDimension.Author, "Frank Herbert", null, 50, 0);

        Assert.Contains(groups, g => g.Value == "Frank Herbert" && g.BookCount == 1);
        Assert.Equal([book.Id], books.Select(b => b.Id));
        // The group count agrees with the single book listed for that author.
        Assert.Equal(1, await library.CountBooksByGroupAsync(BrowseDimension.Author, "Frank Herbert"));
    }

    [Fact]
    public async Task BrowseAuthorsPage_SearchListsOnlyItsMatch()
    {
        await ImportAsync(title: "Dune");
        await ImportAsync(title: "Emma", author: "Jane Austen");
        await ImportAsync(title: "Serjeant", author: "John Arden");
        using var scope = _factory.Services.CreateScope();
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo("my-library/browse/author");

        var page = ctx.Render<BrowseGroups>(p => p.Add(x => x.Dimension, "author"));
        // All three authors are listed before the search is typed.
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll(".ebook-title-link").Count), TimeSpan.FromSeconds(5));
        // Input fires the search field's input event, as typing would.
        page.Find("input.sx-search").Input("Arden");

        page.WaitForAssertion(() => Assert.Equal(["John Arden"], page.FindAll(".ebook-title-link").Select(e => e.TextContent)), TimeSpan.FromSeconds(5));
    }

    [Theory]
    [InlineData("my-library", "My Library")]
    [InlineData("my-library?filter=recent", "Recent")]
    [InlineData("my-library?filter=favorites", "Favorites")]
    public void NavMenu_LightsOnlyTheCurrentFilter(string address, string expected)
    {
        using var scope = _factory.Services.CreateScope();
        using var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo(address);

        var menu = ctx.Render<CyveRel.Web.Framework.Components.Layout.NavMenu>();

        // Only the link for the current filter is active, and the plain My Library link is not lit
        // on the filtered addresses.
        Assert.Equal([expected], menu.FindAll("a.active").Select(a => a.TextContent));
    }

    [Fact]
    public async Task NavMenu_LinksEachBrowseDimensionAndTheCollections_AndFollowsChangesAndTheLanguage()
    {
        using var scope = _factory.Services.CreateScope();
        using var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        var menu = ctx.Render<CyveRel.Web.Framework.Components.Layout.NavMenu>();
        string Text(string href) => menu.Find($"a[href='{href}']").TextContent;

        // All three sections link the same four browse dimensions, in this order.
        foreach (var section in new[] { "my-library", "ebook-library", "doc-library" })
            Assert.Equal(["Authors", "Languages", "Publishers", "Subjects"],
                new[] { "author", "language", "publisher", "subject" }.Select(d => Text($"{section}/browse/{d}")));
        // The smart bundles collection has its own fixed link in the menu.
        Assert.Equal("套装书", Text("collection/smart:bundles"));

        var created = await Get<ICollectionService>().CreateCollectionAsync("Sci-fi", "#4CAF50", "my-library");
        // The menu picks up a new collection without being rendered again.
        menu.WaitForAssertion(() => Assert.Equal("Sci-fi", Text($"collection/{created.Id}")));
        await Get<ICollectionService>().DeleteCollectionAsync(created.Id);
        menu.WaitForAssertion(() => Assert.Empty(menu.FindAll($"a[href='collection/{created.Id}']")));

        var locale = Get<NextUI.Core.ILocaleState>();
        locale.SetCulture("de-DE");
        // Switching the culture relabels the links in German, and switching back restores English.
        menu.WaitForAssertion(() => Assert.Equal("Autoren", Text("my-library/browse/author")));
        locale.SetCulture("en-US");
        menu.WaitForAssertion(() => Assert.Equal("Authors", Text("my-library/browse/author")));
    }

    [Fact]
    public async Task MyLibraryPage_ListsBooks_AndStarredOnesUnderFavorites()
    {
        var dune = await ImportAsync(title: "Dune");
        await ImportAsync("txt", "Emma", "Jane Austen");
        using var scope = _factory.Services.CreateScope();
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);

        var page = ctx.Render<MyLibrary>();
        page.WaitForAssertion(() => Assert.Contains("Emma", page.Markup));
        Assert.Contains("Dune", page.Markup);

        // Covers load in the background and re-render the list, so find and click in one go.
        await page.InvokeAsync(() => page.FindAll(".my-library-list-item").Single(e => e.TextContent.Contains("Dune"))
            .QuerySelector(".star-icon-btn")!.Click());

        ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>()
            .NavigateTo("my-library?filter=favorites");
        // A second render after navigation reads the favorites filter from the address.
        var favorites = ctx.Render<MyLibrary>();
        favorites.WaitForAssertion(() => Assert.Contains("Dune", favorites.Markup));
        Assert.DoesNotContain("Emma", favorites.Markup);
        // The click in the page stored the favourite in the same store the service uses.
        Assert.Contains(dune.Id, await Get<IFavoriteStore>().GetFavoritesAsync());
    }
}
