/*
 * Tests the local library service through the app composition, using real folders in the temp
 * directory. The folders are added as roots, scanned in the background, then browsed, searched,
 * deduplicated and opened as readable books. Because a scan runs on its own task, ScanAsync and
 * WaitForAsync poll GetScanStatusAsync until the wanted state appears, and SettleAsync has to run
 * before a new scan is started. Folders made by a test are listed in _folders and deleted in
 * Dispose, after the app factory.
 */
using Bunit;
using CyveRel.Components.Settings;
using CyveRel.Services;
using CyveRel.Services.Ebook;
using CyveRel.Services.Ebook.Similarity;
using CyveRel.Services.LocalLibrary;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core;

namespace CyveRel.Tests;

[Collection(AppDataCollection.Name)]
public sealed class LocalLibraryTests : IDisposable
{
    /// <summary>
    /// A new app factory for each test instance, so each test has its own library service and scan
    /// state.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory = TestApp.Create();
    /// <summary>
    /// Every folder made by NewFolder is listed here so Dispose can delete it. A test that deletes
    /// one itself must also remove it from this list.
    /// </summary>
    private readonly List<string> _folders = [];

    private ILocalLibraryService Library => _factory.Services.GetRequiredService<ILocalLibraryService>();

    public void Dispose()
    {
        _factory.Dispose();
        foreach (var folder in _folders)
            Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task ScanIndexesEachFormatAndBrowsesAndOpensALocalBook()
    {
        AppDataCollection.NewUser();
        var folder = MakeLibraryFolder();
        var root = await AddRootAsync(folder);

        var status = await ScanAsync(() => Library.StartScanAsync());

        // MakeLibraryFolder writes 5 files. The .xyz file is the only unsupported one, so 4 files
        // are processed and 4 books are imported.
        Assert.Equal((ScanRunState.Completed, 5, 4, 1, 4, 4), (status.State, status.TotalFiles, status.SupportedFiles, status.UnsupportedFiles, status.ProcessedFiles, status.ImportedBooks));
        // Only the two EPUBs count as ebook formats. The PDF and the TXT fall under other
        // categories.
        Assert.Equal(2, await Library.CountBooksAsync(formats: LocalBookFormatCategories.EbookFormats));
        // "rep" matches the title taken from Report.pdf's file name within the PDF formats.
        Assert.Equal(["Report"], (await Library.ListBooksAsync("rep", 10, 0, LocalBookFormatCategories.PdfFormats)).Select(b => b.Title));
        var alice = Assert.Single(await Library.ListBooksAsync("Alice", 10, 0, LocalBookFormatCategories.EbookFormats));
        // The author comes from the EPUB's dc:creator, and ParseStatus shows that the metadata was
        // read.
        Assert.Equal(("Lewis Tester", "parsed"), (alice.Author, alice.ParseStatus));

        var languages = await Library.ListGroupsAsync(BrowseDimension.Language, null, LocalBookFormatCategories.EbookFormats, 10, 0);
        // The EPUB languages "en-US" and "de" are grouped as "en" and "de". Order() is used
        // because the order of the groups is not part of the check.
        Assert.Equal(["de", "en"], languages.Select(g => g.Value).Order());
        Assert.Equal(2, await Library.CountGroupsAsync(BrowseDimension.Author, null, LocalBookFormatCategories.EbookFormats));
        // Only the German EPUB, stored in the "sub" folder, falls in the "de" group, so subfolders
        // are scanned.
        Assert.Equal(["Faust Probe"], (await Library.ListBooksByGroupAsync(BrowseDimension.Language, "de", null, LocalBookFormatCategories.EbookFormats, 10, 0)).Select(b => b.Title));

        // Turns the local book id into a book id of the ebook library, which the library can then
        // open.
        var bookId = await Library.EnsureReadableBookIdAsync(alice.Id);
        var ebooks = _factory.Services.GetRequiredService<IEbookLibraryService>();
        Assert.Equal("Alice in Tests", (await ebooks.GetBookAsync(bookId!))?.Title);

        // A rescan of the root keeps the unchanged files.
        status = await ScanAsync(() => Library.StartScanForRootAsync(root.Id));
        // Nothing has changed since the last scan, so all 4 supported files are skipped and none
        // are imported again.
        Assert.Equal((0, 4), (status.ImportedBooks, status.SkippedFiles));

        // A full scan keeps the books of a root that is out of reach.
        var other = NewFolder();
        File.WriteAllText(Path.Combine(other, "Kept.txt"), "kept");
        await AddRootAsync(other);
        await ScanAsync(() => Library.StartScanAsync());
        // The folder is deleted behind the library's back, and it is taken out of _folders so that
        // Dispose does not try to delete it again.
        Directory.Delete(other, recursive: true);
        _folders.Remove(other);
        status = await ScanAsync(() => Library.StartScanAsync());
        Assert.Equal((ScanRunState.Completed, 4), (status.State, status.ImportedBooks));
        // The book from the vanished root is still listed after the full scan.
        Assert.Single(await Library.ListBooksAsync("Kept", 10, 0));
    }

    [Fact]
    public async Task ScanExtractsAnEpubsCover()
    {
        AppDataCollection.NewUser();
        var folder = NewFolder();
        TestBooks.Write(folder, "epub", "Covered", "Cover Tester", "text");
        await Library.AddRootAsync(folder);

        await ScanAsync(() => Library.StartScanAsync());

        var book = Assert.Single(await Library.ListBooksAsync(null, 10, 0, LocalBookFormatCategories.EbookFormats));
        // The scan writes the EPUB's cover to a file on disk and stores its path on the book.
        Assert.True(File.Exists(book.CoverImagePath));
    }

    [Fact]
    public async Task RefreshedDocumentMatchingAnotherIsHiddenAsItsDuplicate()
    {
        AppDataCollection.NewUser();
        var folder = NewFolder();
        // Two identical documents in separate subfolders, so they differ only in their paths.
        foreach (var copy in new[] { "a", "b" })
            TestBooks.Write(Directory.CreateDirectory(Path.Combine(folder, copy)).FullName, "docx", "Minutes", "Clerk", "text");
        await Library.AddRootAsync(folder);
        await ScanAsync(() => Library.StartScanAsync());
        var similarity = _factory.Services.GetRequiredService<IBookSimilarityService>();
        var ids = (await Library.ListBooksAsync(null, 10, 0)).Select(b => b.Id).ToList();

        // A scan reads no document's author; a refresh reads it, and the second makes the pair.
        await Library.RefreshBookMetadataAsync(ids[0]);
        // With only one document refreshed, the pair is not yet a match and nothing is hidden.
        Assert.Empty((await similarity.GetDeduplicationIndexAsync()).HiddenLocalBookIds);
        await Library.RefreshBookMetadataAsync(ids[1]);

        // Once both documents have their authors, one of the two is hidden as the duplicate.
        Assert.Single((await similarity.GetDeduplicationIndexAsync()).HiddenLocalBookIds);
    }

    [Fact]
    public async Task PauseHoldsTheScanResumeFinishesItAndCancelStopsIt()
    {
        AppDataCollection.NewUser();
        var folder = NewFolder();
        // 20 files give the scan enough work that a pause can catch it before it ends.
        for (var i = 0; i < 20; i++)
            File.WriteAllText(Path.Combine(folder, $"note{i}.txt"), $"note {i}");
        await Library.AddRootAsync(folder);

        // With no scan running, resuming changes nothing.
        await Library.ResumeScanAsync();
        Assert.Equal(ScanRunState.Idle, (await Library.GetScanStatusAsync()).State);

        await Library.StartScanAsync();
        await Library.PauseScanAsync();
        // SupportedFiles of 20 shows that the files were counted before the scan held.
        var paused = await WaitForAsync(s => s.State == ScanRunState.Paused && s.SupportedFiles == 20);
        await Task.Delay(300);
        // After 300 ms the state is still Paused and ProcessedFiles has not moved, so the pause
        // really stops the work.
        Assert.Equal((ScanRunState.Paused, paused.ProcessedFiles), ((await Library.GetScanStatusAsync()).State, (await Library.GetScanStatusAsync()).ProcessedFiles));

        await Library.ResumeScanAsync();
        // Resuming finishes all 20 files rather than only the files left after the pause.
        Assert.Equal(20, (await WaitForAsync(s => s.State == ScanRunState.Completed)).ProcessedFiles);

        // Without this, StartScanAsync could come while the last scan is ending and be ignored.
        await SettleAsync();
        await Library.StartScanAsync();
        await Library.PauseScanAsync();
        // The new scan's own counts, not the last scan's kept by the pause.
        await WaitForAsync(s => s.State == ScanRunState.Paused && s.SupportedFiles == 20 && s.ProcessedFiles < 20);
        await Library.CancelScanAsync();
        // Cancelling a paused scan ends it in the Cancelled state.
        await WaitForAsync(s => s.State == ScanRunState.Cancelled);

        // A pause asked for as a scan ends, here of an empty root, does not hold the next scan.
        await SettleAsync();
        var empty = await AddRootAsync(NewFolder());
        await Library.StartScanForRootAsync(empty.Id);
        await Library.PauseScanAsync();
        // The empty root may finish before the pause arrives or after it, so either end state is
        // accepted.
        await WaitForAsync(s => s.State is ScanRunState.Completed or ScanRunState.Paused && s.TotalFiles == 0);
        await Task.Delay(300);
        await Library.StartScanAsync();
        // The next full scan handles all 20 files, which shows that the late pause did not carry
        // over to it.
        Assert.Equal(20, (await WaitForAsync(s => s.State == ScanRunState.Completed && s.TotalFiles == 20)).ProcessedFiles);
    }

    [Fact]
    public async Task RootsAreSharedDisabledAndRemovedByTheirOwner()
    {
        // The owner's user is kept so the test can switch back to it later.
        var owner = AppDataCollection.NewUser();
        var kept = await AddRootAsync(MakeLibraryFolder());
        var other = await AddRootAsync(MakeLibraryFolder());
        await ScanAsync(() => Library.StartScanAsync());
        // Two library folders with 4 supported files each give 8 books, and each EPUB has its own
        // random identifier.
        Assert.Equal(8, await Library.CountBooksAsync());

        AppDataCollection.NewUser();
        Assert.Empty(await Library.GetRootsAsync());
        // A new user sees none of the owner's roots and none of its books.
        Assert.Equal(0, await Library.CountBooksAsync());

        AppDataPaths.SetCurrentUser(owner);
        await Library.SetRootSharedAsync(kept.Id, true);
        await Library.SetRootEnabledAsync(other.Id, false);
        await ScanAsync(() => Library.StartScanAsync());
        // The disabled root's books drop out after the rescan, and the 4 books of the kept root
        // remain.
        Assert.Equal(4, await Library.CountBooksAsync());

        AppDataCollection.NewUser();
        Assert.Equal([kept.Id], (await Library.GetRootsAsync()).Select(r => r.Id));
        // The other user sees the shared root, and only that one, together with its 4 books.
        Assert.Equal(4, await Library.CountBooksAsync());

        AppDataPaths.SetCurrentUser(owner);
        await Library.RemoveRootAsync(other.Id);
        // Removing a root takes it out of the root list.
        Assert.Equal([kept.Id], (await Library.GetRootsAsync()).Select(r => r.Id));
        // Its folder goes at the end; as an unreachable root it would keep its books in later tests.
        await Library.RemoveRootAsync(kept.Id);
    }

    [Fact]
    public async Task SettingsAndLibraryPagesRender()
    {
        AppDataCollection.NewUser();
        var client = _factory.CreateClient();

        // Fetched over HTTP, so these pages are rendered by the server, not by bUnit.
        var settings = await client.GetStringAsync("/settings");
        Assert.Contains("Choose language", settings);
        Assert.Contains("Local Library", settings);
        Assert.Contains("<h1>Ebook Library</h1>", await client.GetStringAsync("/ebook-library"));
        // The PDF tab is marked active on the PDF address.
        Assert.Contains("doc-tab-btn active\">PDF<", await client.GetStringAsync("/doc-library/pdf"));
    }

    [Fact]
    public async Task BrowsePageMovedToAnotherSectionListsThatSectionsGroups()
    {
        AppDataCollection.NewUser();
        // The scanned root gives the local library two EPUB authors, and the imported book gives
        // the ebook library a third author.
        await AddRootAsync(MakeLibraryFolder());
        await ScanAsync(() => Library.StartScanAsync());
        await _factory.Services.GetRequiredService<IEbookLibraryService>().ImportBookFromPathAsync(
            TestBooks.Write(NewFolder(), "epub", "Dune", "Frank Herbert", "Hello world"));
        using var scope = _factory.Services.CreateScope();
        using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // The bUnit context falls back to the app's scoped services, so the rendered pages use the
        // real library.
        context.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // Navigating before the render makes Routes open the author browse page of the ebook
        // section.
        navigation.NavigateTo("ebook-library/browse/author");
        var app = context.Render<CyveRel.Web.Framework.Components.Routes>();
        string[] Groups() => app.FindAll(".ebook-title-link").Select(e => e.TextContent).Order().ToArray();
        app.WaitForAssertion(() => Assert.Equal(["Goethe Probe", "Lewis Tester"], Groups()), TimeSpan.FromSeconds(5));

        navigation.NavigateTo("my-library/browse/author");

        // The same rendered app, after navigation, must show only the imported ebook's author and
        // not the local library's authors.
        app.WaitForAssertion(() => Assert.Equal(["Frank Herbert"], Groups()), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task SettingsGroupAddsAFolderAndStartsAScan()
    {
        AppDataCollection.NewUser();
        var folder = MakeLibraryFolder();
        using var context = new BunitContext();
        // Only the library service and the locale state are registered, which is all the settings
        // group needs.
        context.Services.AddSingleton(Library);
        context.Services.AddSingleton(_factory.Services.GetRequiredService<ILocaleState>());
        var group = context.Render<CyveRelLocalLibrarySettingsGroup>();

        // Change sets the input's value as if the user had typed the folder path.
        group.Find("input.cyverel-local-library-input").Change(folder);
        group.FindAll("button").First(b => b.TextContent.Contains("Add Root")).Click();
        // The root list shows the folder once the add is done, which the scan below needs.
        group.WaitForAssertion(() => Assert.Contains(folder, group.Markup));
        group.FindAll("button").First(b => b.TextContent.Contains("Full Scan")).Click();

        var status = await WaitForAsync(s => s.State == ScanRunState.Completed);
        // The scan started from the button imports the 4 supported files of the folder.
        Assert.Equal(4, status.ImportedBooks);
    }

    private async Task<LocalLibraryRoot> AddRootAsync(string folder)
    {
        await Library.AddRootAsync(folder);
        // The new root is found by its path to get its id.
        return (await Library.GetRootsAsync()).Single(r => r.Path == folder);
    }

    private async Task<LocalScanStatus> ScanAsync(Func<Task> start)
    {
        await SettleAsync();
        // The time is taken before the start, and UpdatedAt must reach it, so the end state of an
        // earlier scan is not mistaken for this one's.
        var startedAt = DateTimeOffset.UtcNow;
        await start();
        // Failed and Cancelled also end the wait, so a broken scan returns at once and the
        // caller's assertions report it.
        return await WaitForAsync(s => s.UpdatedAt >= startedAt && s.State is ScanRunState.Completed or ScanRunState.Failed or ScanRunState.Cancelled);
    }

    /// <summary>
    /// A scan writes its final state a moment before its task ends, and a start request during
    /// that moment is ignored; this awaits the end of the last scan.
    /// </summary>
    private Task SettleAsync() => ((LocalLibraryService)Library).ResetAsync();

    private async Task<LocalScanStatus> WaitForAsync(Func<LocalScanStatus, bool> condition)
    {
        // 600 polls 50 ms apart give about 30 seconds before a TimeoutException.
        for (var i = 0; i < 600; i++)
        {
            var status = await Library.GetScanStatusAsync();
            if (condition(status))
                return status;
            await Task.Delay(50);
        }
        throw new TimeoutException("The scan did not reach the expected state.");
    }

    private string NewFolder()
    {
        // A GUID in the name keeps the folders of parallel test instances apart.
        var folder = Path.Combine(Path.GetTempPath(), "cyverel-library-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        _folders.Add(folder);
        return folder;
    }

    /// <summary>
    /// Two EPUBs (English and German), a PDF, a TXT and a file of no known format.
    /// </summary>
    private string MakeLibraryFolder()
    {
        var folder = NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        // The language "en-US" is written here so that the test can check it is grouped as "en".
        WriteEpub(Path.Combine(folder, "Alice.epub"), "Alice in Tests", "Lewis Tester", "en-US");
        // Placed in a subfolder so the scan has to recurse to find it.
        WriteEpub(Path.Combine(folder, "sub", "Faust.epub"), "Faust Probe", "Goethe Probe", "de");
        // Only a PDF header and end marker, with no pages.
        File.WriteAllText(Path.Combine(folder, "Report.pdf"), "%PDF-1.4\n%%EOF\n");
        // The GUID gives each folder's notes different content.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "some notes " + Guid.NewGuid());
        // An extension that no supported format uses, which the scan counts as unsupported.
        File.WriteAllText(Path.Combine(folder, "data.xyz"), "??");
        return folder;
    }

    /// <summary>
    /// A random urn identifier makes each EPUB a separate book, even when two folders share titles
    /// and authors.
    /// </summary>
    private static void WriteEpub(string path, string title, string author, string language) =>
        TestBooks.Epub(path, $"""<?xml version="1.0"?><package xmlns="http://www.idpf.org/2007/opf" version="3.0" unique-identifier="id"><metadata xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:identifier id="id">urn:test:{Guid.NewGuid()}</dc:identifier><dc:title>{title}</dc:title><dc:creator>{author}</dc:creator><dc:language>{language}</dc:language></metadata><manifest><item id="c1" href="c1.xhtml" media-type="application/xhtml+xml"/></manifest><spine><itemref idref="c1"/></spine></package>""",
            ("c1.xhtml", $"""<?xml version="1.0"?><html xmlns="http://www.w3.org/1999/xhtml"><head><title>One</title></head><body><h1>Chapter One</h1><p>{title} text.</p></body></html>"""));
}
