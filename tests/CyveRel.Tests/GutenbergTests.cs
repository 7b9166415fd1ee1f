/*
 * Builds the Gutenberg catalogue from a local web server that serves EPUB files the tests write
 * into a temporary folder, and points both the Gutenberg and Gutendex base addresses of the app
 * under test at that server. Each test gets a fresh user, folder, server and app from
 * InitializeAsync, and DisposeAsync removes them. The tests cover catalogue caching and refresh,
 * node listings, installs with fallback download candidates, format ranking, hybrid search, an
 * unreadable store file and the navigation component. The subfolder a test EPUB is written to
 * decides which catalogue node lists it.
 */
using Bunit;
using CyveRel.Components.Layout;
using CyveRel.Services.Ebook;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace CyveRel.Tests;

/// <summary>
/// The Gutenberg catalogue through the program's composition, against the stand-in site serving a
/// folder of EPUB files the tests write.
/// </summary>
[Collection(AppDataCollection.Name)]
public sealed class GutenbergTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test writes into its own folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "cyverel-gutenberg-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Both are assigned in InitializeAsync, which xUnit runs before any test method.
    /// </summary>
    private WebApplication _server = null!;
    private WebApplicationFactory<Program> _app = null!;

    /// <summary>
    /// Resolved from the root provider on each use, so all calls in a test reach the same catalogue
    /// service and its cache.
    /// </summary>
    private IGutenbergCatalogService Catalog => _app.Services.GetRequiredService<IGutenbergCatalogService>();

    public async Task InitializeAsync()
    {
        // Switches to a new current user, so a catalogue or library saved by an earlier test is
        // not read here.
        AppDataCollection.NewUser();
        // Three sources of books: the top folder, a category path and a reading-list path. The
        // loop writes ids 2000 to 2025, which is 26 books, enough to need a second page.
        WriteEpub("", 1342, "Pride and Prejudice", "Jane Austen");
        WriteEpub("Literature/Adventure", 120, "Treasure Island", "Robert Louis Stevenson");
        for (var id = 2000; id < 2026; id++)
            WriteEpub("Reading Lists/Best Books Ever", id, $"Listed Book {id}", "Some Author");

        (_server, var baseUrl) = await TestApp.StartServersAsync($"--Gutenberg:EpubFolder={_folder}");
        // Both settings use the same baseUrl, so catalogue pages and Gutendex queries are both
        // answered by the local server.
        _app = TestApp.Create(new Dictionary<string, string?>
        {
            ["Gutenberg:BaseAddress"] = baseUrl,
            ["Gutendex:BaseAddress"] = baseUrl
        });
    }

    /// <summary>
    /// The app goes first, then the server, and the folder is deleted last, once neither host is
    /// still using it.
    /// </summary>
    public async Task DisposeAsync()
    {
        _app.Dispose();
        await _server.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Catalog_IsBuiltCachedThenRefreshed()
    {
        // The first call builds the catalogue, and the second should be served from the cache,
        // which the equal LastRefreshedAt values check.
        var built = await Catalog.GetCatalogAsync();
        var cached = await Catalog.GetCatalogAsync();
        // This book is written after the catalogue was cached, so only an explicit refresh can
        // list it.
        WriteEpub("", 84, "Frankenstein", "Mary Shelley");
        var refreshed = await Catalog.RefreshCatalogAsync();

        // 1 top-level book, 1 in the category and 26 in the reading list give the 28 EPUBs the
        // server lists.
        Assert.Equal(28, built.NodeBooks["top-7d"].Count);
        Assert.Contains(built.Nodes, n => n is { Id: "cat-group-literature", NodeType: GutenbergNodeType.CategoryGroup });
        Assert.Contains(built.Nodes, n => n is { Name: "Adventure", ParentId: "cat-group-literature", NodeType: GutenbergNodeType.Category });
        // The "Reading Lists/Best Books Ever" subfolder becomes a ReadingList node under
        // "reading-lists" with the 26 books of the loop.
        Assert.Contains(built.Nodes, n => n is { Name: "Best Books Ever", ParentId: "reading-lists", NodeType: GutenbergNodeType.ReadingList, BookCount: 26 });
        Assert.Equal(built.LastRefreshedAt, cached.LastRefreshedAt);
        // The refresh picks up the book written at id 84, so the count goes from 28 to 29.
        Assert.Equal(29, refreshed.NodeBooks["top-7d"].Count);

        // With the site out of reach, the cached catalogue stays.
        await _server.StopAsync();
        // A refresh that cannot reach the server returns the catalogue it already has instead of
        // an empty one.
        Assert.Equal(29, (await Catalog.RefreshCatalogAsync()).NodeBooks["top-7d"].Count);
        Assert.Equal(29, (await Catalog.GetCatalogAsync()).NodeBooks["top-7d"].Count);
    }

    [Fact]
    public async Task Lists_TopCategoryAndReadingList()
    {
        var catalog = await Catalog.GetCatalogAsync();
        // Node ids are generated, so the category and reading list are looked up by name.
        var category = catalog.Nodes.Single(n => n.Name == "Adventure");
        var readingList = catalog.Nodes.Single(n => n.Name == "Best Books Ever");
        var progress = new ListProgress();

        var top = await Catalog.GetBooksByNodeAsync("top-yesterday");
        var categoryBooks = await Catalog.GetBooksByNodeAsync(category.Id);
        // Only the reading-list call passes a progress reporter, because that listing is the one
        // fetched page by page.
        var listBooks = await Catalog.GetBooksByNodeAsync(readingList.Id, progress: progress);

        Assert.Contains(top, b => b is { GutenbergId: 1342, Title: "Pride and Prejudice", Author: "Jane Austen" });
        Assert.Equal("Treasure Island", Assert.Single(categoryBooks).Title);
        // 26 books come on two pages of 25.
        Assert.Equal(26, listBooks.Count);
        // The first page reports 25 books, and the second page brings the total to 26.
        Assert.Equal(["Loaded 25 books…", "Loaded 26 books…"], progress.Messages);
    }

    [Fact]
    public async Task Install_DownloadsTheEpubAndImportsIt()
    {
        // The book to install is taken from a real listing, so its download URL comes from the
        // catalogue.
        var book = (await Catalog.GetBooksByNodeAsync("top-7d")).Single(b => b.GutenbergId == 1342);

        var first = await Catalog.InstallBookAsync(book);
        // Installing the same book again must not add a second copy and reports it instead.
        var second = await Catalog.InstallBookAsync(book);

        Assert.True(first.Success, first.Message);
        Assert.Equal("Pride and Prejudice", first.Book!.Title);
        Assert.Contains("already exists", second.Message);
        // The library is queried through a new scope to check that the installed book can be seen
        // outside the catalogue service.
        using var scope = _app.Services.CreateScope();
        var library = await scope.ServiceProvider.GetRequiredService<IEbookLibraryService>().ListBooksAsync();
        Assert.Contains(library, b => b.Id == first.Book.Id);
    }

    [Fact]
    public async Task Install_UnreachableUrl_FallsBackToTheNextCandidate()
    {
        // The given URL does not answer, so success depends on a later candidate for id 120, whose
        // EPUB the test folder holds.
        var book = new GutenbergBook(120, "Treasure Island", "Robert Louis Stevenson", "en",
            "https://www.gutenberg.org/files/missing.epub", "test");

        var result = await Catalog.InstallBookAsync(book);

        Assert.True(result.Success, result.Message);
        Assert.Equal("Treasure Island", result.Book!.Title);
    }

    [Fact]
    public async Task Install_NoCandidateAnswers_Fails()
    {
        // No EPUB exists for id 999999, so every candidate fails and the install must report
        // failure.
        var book = new GutenbergBook(999999, "Missing", "Nobody", "en", "https://www.gutenberg.org/files/missing.epub", "test");

        var result = await Catalog.InstallBookAsync(book);

        Assert.False(result.Success);
    }

    [Fact]
    public void FormatSelector_RanksEpubFormatsBestFirst()
    {
        var selector = _app.Services.GetRequiredService<IGutenbergFormatSelector>();
        // One non-EPUB entry, a plain EPUB and an EPUB3 with images, listed so that their order in
        // the dictionary does not match the expected ranking.
        var formats = new Dictionary<string, string>
        {
            ["text/html"] = "h",
            ["application/epub+zip"] = "plain",
            ["application/epub+zip; profile=3; images"] = "epub3"
        };

        var candidates = selector.GetCandidates(formats, 7);

        // The ranking puts the EPUB3-with-images entry first, then the plain EPUB, then a URL
        // built from the book id 7. The HTML entry is not among the first three.
        Assert.Equal(["epub3", "plain", "https://www.gutenberg.org/ebooks/7.epub3.images"], candidates.Take(3));
        Assert.Equal("epub3", selector.ChooseBest(formats, 7));
        // With no format map, the built URL for id 7 is the first candidate.
        Assert.Equal("https://www.gutenberg.org/ebooks/7.epub3.images", selector.GetCandidates(null, 7)[0]);
    }

    [Fact]
    public async Task Search_MergesCatalogueAndGutendex()
    {
        // Builds and caches the catalogue before book 1343 exists.
        await Catalog.GetCatalogAsync();
        // Only Gutendex knows the book written after the catalogue was built.
        WriteEpub("", 1343, "Pride and Prejudice, Again", "Jane Austen");

        var results = await Catalog.SearchHybridAsync("pride", 10);

        // The catalogue hit comes first, tagged "top". Book 1343 is found only through Gutendex
        // and is tagged "online".
        Assert.Equal([(1342, "top"), (1343, "online")], results.Select(b => (b.GutenbergId, b.Source)));
    }

    [Fact]
    public async Task Store_UnreadableFile_GivesTheEmptySnapshot()
    {
        var store = _app.Services.GetRequiredService<IGutenbergCatalogStore>();
        // Writes text that is not valid JSON where the store keeps the current user's catalogue.
        File.WriteAllText(CyveRel.Services.AppDataPaths.CombineUser("gutenberg-catalog.json"), "{ not json");

        // Assert.Same requires the shared Empty instance itself, not an equal copy.
        Assert.Same(GutenbergCatalogSnapshot.Empty, await store.LoadAsync(default));
    }

    [Fact]
    public void NavNode_ShowsGroupsAndTheirChildren()
    {
        using var ctx = new BunitContext();
        // A root, a group under it and a category under the group, linked through their parent
        // ids. The category has 3 books and the value "7".
        GutenbergCatalogNode[] nodes =
        [
            new("main-categories", "Main Categories", GutenbergNodeType.Root),
            new("cat-group-literature", "Literature", GutenbergNodeType.CategoryGroup, "main-categories"),
            new("cat-7", "Adventure", GutenbergNodeType.Category, "cat-group-literature", 3, "7")
        ];

        var cut = ctx.Render<GutenbergNavNode>(p => p.Add(x => x.Node, nodes[0]).Add(x => x.Nodes, nodes));
        // Index 1 is the second group header, the Literature group. Clicking it opens the group so
        // that the category link appears.
        cut.FindAll("button.sx-nav-group-header")[1].Click();

        // The link to a category uses its node id in the query string.
        Assert.Equal("/gutenberg?node=cat-7", cut.Find("a").GetAttribute("href"));
        Assert.Contains("Literature", cut.Markup);
    }

    /// <summary>
    /// The file name and the dc:identifier both carry the id, and the subfolder decides which
    /// catalogue node lists the book. An empty subfolder puts the book at the top of the folder.
    /// </summary>
    private void WriteEpub(string subfolder, int id, string title, string author)
    {
        var dir = Path.Combine(_folder, subfolder);
        Directory.CreateDirectory(dir);
        TestBooks.Epub(Path.Combine(dir, $"pg{id}.epub"), $"""
            <?xml version="1.0" encoding="utf-8"?>
            <package xmlns="http://www.idpf.org/2007/opf" version="3.0" unique-identifier="id">
              <metadata xmlns:dc="http://purl.org/dc/elements/1.1/">
                <dc:identifier id="id">http://www.gutenberg.org/ebooks/{id}</dc:identifier>
                <dc:title>{title}</dc:title><dc:creator>{author}</dc:creator><dc:language>en</dc:language>
              </metadata>
              <manifest>
                <item id="nav" href="nav.xhtml" media-type="application/xhtml+xml" properties="nav"/>
                <item id="c1" href="c1.xhtml" media-type="application/xhtml+xml"/>
              </manifest>
              <spine><itemref idref="c1"/></spine>
            </package>
            """,
            ("nav.xhtml", """<html xmlns="http://www.w3.org/1999/xhtml" xmlns:epub="http://www.idpf.org/2007/ops"><body><nav epub:type="toc"><ol><li><a href="c1.xhtml">Chapter 1</a></li></ol></nav></body></html>"""),
            ("c1.xhtml", $"""<html xmlns="http://www.w3.org/1999/xhtml"><head><title>Chapter 1</title></head><body><h1>Chapter 1</h1><p>{title}.</p></body></html>"""));
    }

    /// <summary>
    /// Records each progress message in order, so the test can compare the whole sequence.
    /// </summary>
    private sealed class ListProgress : IProgress<string>
    {
        public List<string> Messages { get; } = [];

        public void Report(string value) => Messages.Add(value);
    }
}
