/*
 * Checks the reader side of the app. The content resolver must load an imported EPUB chapter with
 * its HTML, CSS and a served image, and the stores must keep position, bookmarks, easy-read mode
 * and progress separately for each book. A web article must open by its id, and the ReaderPage
 * component must turn chapters and update the route. Each test starts a fresh user and builds its
 * own factory or bUnit context. BuildEpub gives every file a new identifier, so importing it twice
 * gives two separate books.
 */
using Bunit;
using CyveRel.Services.Ebook;
using CyveRel.Services.WebReader;
using CyveRel.Web.Framework;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NxReader.Blazor;
using NxReader.Core.Contracts;
using NxReader.Core.Models;

namespace CyveRel.Tests;

[Collection(AppDataCollection.Name)]
public class ReaderTests
{
    /// <summary>
    /// A two-chapter EPUB: each chapter links styles/book.css, the second shows images/dot.png.
    /// </summary>
    internal static string BuildEpub()
    {
        // A random file name in the temp folder, so builds never overwrite one another.
        var path = Path.Combine(Path.GetTempPath(), "reader-" + Guid.NewGuid().ToString("N") + ".epub");
        // The stylesheet and the image are manifest items but not spine items, so the book has two
        // chapters.
        return TestBooks.Epub(path, $"""
            <?xml version="1.0"?>
            <package xmlns="http://www.idpf.org/2007/opf" version="3.0" unique-identifier="id">
              <metadata xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:identifier id="id">urn:{Guid.NewGuid()}</dc:identifier><dc:title>Reader Test</dc:title><dc:creator>Ann</dc:creator><dc:language>en</dc:language></metadata>
              <manifest>
                <item id="c1" href="text/c1.xhtml" media-type="application/xhtml+xml"/>
                <item id="c2" href="text/c2.xhtml" media-type="application/xhtml+xml"/>
                <item id="css" href="styles/book.css" media-type="text/css"/>
                <item id="img" href="images/dot.png" media-type="image/png"/>
              </manifest>
              <spine><itemref idref="c1"/><itemref idref="c2"/></spine>
            </package>
            """,
            ("styles/book.css", TestBooks.Bytes("p.pic { color: teal; }")), ("images/dot.png", TestBooks.Png),
            ("text/c1.xhtml", Chapter("c1", "<p>First chapter</p>")),
            ("text/c2.xhtml", Chapter("c2", """<p class="pic">Second chapter</p><img src="../images/dot.png"/>""")));

        // The chapter's title element is its name, which becomes the chapter title checked as "c1"
        // and "c2".
        static byte[] Chapter(string name, string body) => TestBooks.Bytes(
            $"""<?xml version="1.0"?><html xmlns="http://www.w3.org/1999/xhtml"><head><title>{name}</title><link rel="stylesheet" href="../styles/book.css"/></head><body>{body}</body></html>""");
    }

    private static async Task<string> ImportAsync(IServiceProvider services)
    {
        var result = await services.GetRequiredService<IEbookLibraryService>().ImportBookFromPathAsync(BuildEpub());
        // Passes the import's message to the assertion, so a failed import shows its reason.
        Assert.True(result.Success, result.Message);
        return result.Book!.Id;
    }

    [Fact]
    public async Task Ebook_OpensAtChapter_WithHtmlCssAndServedImages()
    {
        AppDataCollection.NewUser();
        using var factory = TestApp.Create();
        var bookId = await ImportAsync(factory.Services);
        using var scope = factory.Services.CreateScope();

        // Chapter indexes start at 0, so index 1 is the second chapter, the one with the image and
        // the styled paragraph.
        var bootstrap = await scope.ServiceProvider.GetRequiredService<IReaderShellContentResolver>().LoadAsync("ebook", bookId, 1);

        Assert.NotNull(bootstrap);
        Assert.Equal(1, bootstrap.ChapterIndex);
        Assert.Equal(2, bootstrap.Content.TotalPages);
        Assert.Contains("Second chapter", bootstrap.Content.Html);
        Assert.Contains("color: teal", bootstrap.Content.Css);
        Assert.Equal(["c1", "c2"], bootstrap.Book!.Chapters.Select(c => c.Title));
        // Content is served from an extracted cache under this path.
        Assert.StartsWith("/_easyread-cache/", bootstrap.Content.BaseUrl);
        // Resolving "../images/dot.png" against the chapter's base URL, as the chapter markup
        // does, must return the image over HTTP with the right media type and exact bytes.
        var image = await factory.CreateClient().GetAsync(bootstrap.Content.BaseUrl + "../images/dot.png");
        Assert.Equal("image/png", image.Content.Headers.ContentType?.MediaType);
        Assert.Equal(TestBooks.Png, await image.Content.ReadAsByteArrayAsync());
        // An unknown book id gives null rather than throwing.
        Assert.Null(await scope.ServiceProvider.GetRequiredService<IReaderShellContentResolver>().LoadAsync("ebook", "missing", 0));
    }

    [Fact]
    public async Task Position_Bookmarks_EasyReadMode_AndProgress_AreKeptPerBook()
    {
        AppDataCollection.NewUser();
        using var factory = TestApp.Create();
        var bookId = await ImportAsync(factory.Services);
        // A second book, used to show that the per-book settings do not leak between books.
        var otherId = await ImportAsync(factory.Services);
        using var scope = factory.Services.CreateScope();
        var services = scope.ServiceProvider;

        var positions = services.GetRequiredService<IReadingPositionStore>();
        await positions.SetAsync(bookId, new ReadingPosition(bookId, 1, null, DateTimeOffset.UtcNow, null));
        Assert.Equal(1, (await positions.GetAsync(bookId))?.ChapterIndex);

        var bookmarks = services.GetRequiredService<IBookmarkStore>();
        await bookmarks.AddAsync(bookId, new BookmarkEntry("", bookId, 1, null, "note", DateTimeOffset.UtcNow));
        var added = Assert.Single(await bookmarks.ListAsync(bookId));
        // The with expression keeps the bookmark's id and changes only the note, so the update
        // replaces this entry.
        await bookmarks.UpdateAsync(bookId, added with { Note = "edited" });
        Assert.Equal("edited", Assert.Single(await bookmarks.ListAsync(bookId)).Note);
        await bookmarks.DeleteAsync(bookId, added.Id);
        Assert.Empty(await bookmarks.ListAsync(bookId));

        // Stores easy-read mode 1 for this book only.
        await services.GetRequiredService<IReaderShellPreferencesHost>().PersistEasyReadModeAsync("ebook", bookId, bookId, 1);
        var resolver = services.GetRequiredService<IReaderShellContentResolver>();
        Assert.Equal(1, (await resolver.LoadAsync("ebook", bookId, 0))!.EasyReadMode);
        // The other book still reports mode 0.
        Assert.Equal(0, (await resolver.LoadAsync("ebook", otherId, 0))!.EasyReadMode);

        var progress = services.GetRequiredService<IReadProgressStore>();
        await progress.SaveCfiFragmentsJsonAsync(bookId, "[\"epubcfi(/6/2)\"]");
        Assert.Equal("[\"epubcfi(/6/2)\"]", await progress.GetCfiFragmentsJsonAsync(bookId));
        // Stores a pagination cache under the signature "sig"; the latest-entry lookup must return
        // the same cache.
        await progress.SavePaginationCacheBySignatureAsync(bookId, "sig", "{\"w\":800}", "{\"pages\":3}");
        Assert.Equal("{\"pages\":3}", await progress.GetPaginationCacheBySignatureAsync(bookId, "sig"));
        Assert.Equal("{\"pages\":3}", await progress.GetLatestPaginationCacheBySignatureAsync(bookId));
        // After the delete, a lookup by the same signature gives null.
        await progress.DeletePaginationCacheBySignatureAsync(bookId, "sig");
        Assert.Null(await progress.GetPaginationCacheBySignatureAsync(bookId, "sig"));
    }

    [Fact]
    public async Task WebArticle_OpensByWebId_AndIsMarkedRead()
    {
        AppDataCollection.NewUser();
        using var factory = TestApp.Create();
        var store = factory.Services.GetRequiredService<IWebArticleStore>();
        await store.InitializeAsync();
        await store.SaveArticleAsync(new WebArticle("a1", "https://example.org/a", "An article", "Bo", "Example", "", "en", "",
            DateTimeOffset.UtcNow, "<p>Article text</p>"));
        using var scope = factory.Services.CreateScope();

        // The "web" content type looks the article up by its store id, "a1".
        var bootstrap = await scope.ServiceProvider.GetRequiredService<IReaderShellContentResolver>().LoadAsync("web", "a1", 0);

        Assert.NotNull(bootstrap);
        // The reader id is the article id with the "web-" prefix, which keeps it apart from ebook
        // ids.
        Assert.Equal("web-a1", bootstrap.ReaderBookId);
        Assert.Equal("web-a1", bootstrap.Book!.Id);
        Assert.Contains("Article text", bootstrap.Content.Html);
        // Loading the article through the resolver must leave its last-read time set.
        Assert.NotNull((await store.GetArticleAsync("a1"))!.LastReadAt);
    }

    [Fact]
    public async Task Page_PreviousAndNext_TurnChapters_SaveThePosition_AndFollowTheRoute()
    {
        AppDataCollection.NewUser();
        await using var ctx = new BunitContext();
        ctx.Services.AddCyveRelApp(new ConfigurationBuilder().Build());
        var bookId = await ImportAsync(ctx.Services);
        var navigation = ctx.Services.GetRequiredService<NavigationManager>();
        // Starts at the book's route without a chapter segment; the page adds that segment as it
        // turns chapters.
        navigation.NavigateTo($"/read/ebook/{bookId}");

        var page = ctx.Render<ReaderPage>(p => p.Add(x => x.ContentType, "ebook").Add(x => x.ContentId, bookId));
        page.WaitForAssertion(() => Assert.Contains("First chapter", page.Markup));
        // At chapter 0 the previous button is disabled.
        Assert.True(page.Find(".reader-prev").HasAttribute("disabled"));

        await page.Find(".reader-next").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("Second chapter", page.Markup));
        // Turning the chapter also rewrites the route to end with the chapter index and saves that
        // index as the reading position.
        Assert.EndsWith($"/read/ebook/{bookId}/1", navigation.Uri);
        // Image links in the chapter are rewritten to the cache path so the browser can fetch
        // them.
        Assert.Contains("/_easyread-cache/", page.Find(".reader-content img").GetAttribute("src"));
        Assert.Equal(1, (await ctx.Services.GetRequiredService<IReadingPositionStore>().GetAsync(bookId))?.ChapterIndex);

        await page.Find(".reader-prev").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("First chapter", page.Markup));
        Assert.EndsWith($"/read/ebook/{bookId}/0", navigation.Uri);
    }
}
