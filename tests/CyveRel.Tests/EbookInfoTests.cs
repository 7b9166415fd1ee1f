/*
 * Renders the EbookInfo page with bUnit on the app's full service registration and checks it only
 * through its markup. It covers an imported book's title and path, a title edit through the Edit
 * Info dialog, the not-found message, a scanned local book with its root and its duplicate file,
 * and bundle detection followed by a split. Every test builds its context through NewContext,
 * which starts a fresh user before composing services. Books are written as EPUB files under
 * random names and then imported or scanned before the page renders. The collection attribute
 * groups these tests with the others that share the app data folder, so xUnit does not run them in
 * parallel with each other.
 */
using Bunit;
using CyveRel.Services.Ebook;
using CyveRel.Services.Ebook.BundleSplit;
using CyveRel.Services.LocalLibrary;
using CyveRel.Web.Framework;
using CyveRel.Web.Framework.Components.Pages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace CyveRel.Tests;

[Collection(AppDataCollection.Name)]
public class EbookInfoTests
{
    /// <summary>
    /// An EPUB of the given chapters; a title starting "Book " opens a volume that nests the
    /// chapters after it in the nav.
    /// </summary>
    private static string WriteEpub(string folder, string title, params string[] chapters) =>
        TestBooks.SpineEpub(folder, Guid.NewGuid().ToString("N") + ".epub", title, "Ann Lee", $"urn:{Guid.NewGuid()}",
            chapters.Select((chapter, i) => ($"c{i}.xhtml", (string?)chapter, (string?)$"{chapter} of {title}.")).ToArray());

    /// <summary>
    /// Builds a bUnit context that holds the whole app, so the page uses the real library,
    /// local-library and split services and not fakes.
    /// </summary>
    private static BunitContext NewContext()
    {
        // This runs before the services are composed, so the new context's stores start with the
        // new user's data.
        AppDataCollection.NewUser();
        var ctx = new BunitContext();
        // In Loose mode, JS calls that no test set up return default values instead of failing the
        // render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // The configuration is empty, so only the app's own defaults apply.
        ctx.Services.AddCyveRelApp(new ConfigurationBuilder().Build());
        return ctx;
    }

    [Fact]
    public async Task BookInfo_ShowsAnImportedBook_EditingTheTitleChangesItInMyLibrary_AndAMissingBookIsNotFound()
    {
        await using var ctx = NewContext();
        var library = ctx.Services.GetRequiredService<IEbookLibraryService>();
        var book = (await library.ImportBookFromPathAsync(WriteEpub(TestBooks.NewFolder(), "Harbour Lights", "Chapter 1", "Chapter 2"))).Book!;

        var page = ctx.Render<EbookInfo>(p => p.Add(x => x.BookId, book.Id));
        // The page loads its book asynchronously, so the assertion is retried until the title
        // appears or the wait times out.
        page.WaitForAssertion(() => Assert.Equal("Harbour Lights", page.Find(".ebook-info-title").TextContent));
        Assert.Contains(book.FilePath, page.Markup);

        // Picks the first button whose text contains "Edit Info", which opens the edit dialog
        // holding the .edit-title field.
        await page.FindAll("button").First(b => b.TextContent.Contains("Edit Info")).ClickAsync(new());
        page.Find(".edit-title").Change("Harbour Nights");
        // Clicks the first button in the dialog footer; the next assertions show that this button
        // applies the edit.
        await page.Find(".sx-dialog-footer button").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Equal("Harbour Nights", page.Find(".ebook-info-title").TextContent));
        // The new user's library holds only this one book, so Single both finds it and checks that
        // the edit did not add a second entry.
        Assert.Equal("Harbour Nights", (await library.ListBooksAsync()).Single().Title);

        // An id that was never imported must give the not-found text rather than an empty page.
        var missing = ctx.Render<EbookInfo>(p => p.Add(x => x.BookId, "missing"));
        missing.WaitForAssertion(() => Assert.Equal("Book metadata not found.", missing.Find(".ebook-info-not-found").TextContent));
    }

    [Fact]
    public async Task EbookInfo_ShowsAScannedLocalBook_WithItsRootAndItsCopy()
    {
        await using var ctx = NewContext();
        var local = ctx.Services.GetRequiredService<ILocalLibraryService>();
        var folder = TestBooks.NewFolder();
        var path = WriteEpub(folder, "Desert Wind", "Chapter 1");
        // A byte-identical copy in the same folder; the page should list it under copies of the
        // original rather than treat it as the book itself.
        File.Copy(path, Path.Combine(folder, "copy.epub"));
        await local.AddRootAsync(folder);
        // Taken before the scan starts, so a Completed status left over from an earlier scan does
        // not end the wait.
        var startedAt = DateTimeOffset.UtcNow;
        await local.StartScanAsync();
        // Polls at most 600 times, 50 ms apart, which is about 30 seconds. The pattern "is var s"
        // always matches; it only binds the status so the two checks can read it.
        for (var i = 0; i < 600 && (await local.GetScanStatusAsync()) is var s && !(s.UpdatedAt >= startedAt && s.State == ScanRunState.Completed); i++)
            await Task.Delay(50);
        // The scan finds both files, so the original is picked by its path and not by its title,
        // which the two files share.
        var scanned = (await local.ListBooksAsync(null, 10, 0)).Single(b => b.FilePath == path);

        var page = ctx.Render<EbookInfo>(p => p.Add(x => x.LocalId, scanned.Id));
        page.WaitForAssertion(() => Assert.Equal("Desert Wind", page.Find(".ebook-info-title").TextContent));
        Assert.Contains(folder, page.Markup);
        Assert.Contains(scanned.RelativePath, page.Markup);
        // Find returns the first matching item; that item must be the copy's full path.
        Assert.Equal(Path.Combine(folder, "copy.epub"), page.Find(".ebook-info-copies li").TextContent);
    }

    [Fact]
    public async Task Split_OfAThreeVolumeEpub_ShowsEachVolumesChapters_AndYieldsThreeSubBooks()
    {
        await using var ctx = NewContext();
        // Each volume's own page is its first chapter: three volumes of three chapters.
        var path = WriteEpub(TestBooks.NewFolder(), "The Harbour Collection",
            "Book I", "Chapter 2", "Chapter 3", "Book II", "Chapter 5", "Chapter 6", "Book III", "Chapter 8", "Chapter 9");
        var parent = (await ctx.Services.GetRequiredService<IEbookLibraryService>().ImportBookFromPathAsync(path)).Book!;

        var page = ctx.Render<EbookInfo>(p => p.Add(x => x.BookId, parent.Id));
        page.WaitForAssertion(() => Assert.Contains("Bundle Detection", page.Markup));
        await page.FindAll("button").First(b => b.TextContent.Contains("Bundle Detection")).ClickAsync(new());
        // Volume headings count as chapters, so for nine spine entries "Book II" covers chapters 4
        // to 6: its own page plus the two chapters after it.
        page.WaitForAssertion(() => Assert.Equal(["Book I (Chapters 1–3)", "Book II (Chapters 4–6)", "Book III (Chapters 7–9)"],
            page.FindAll(".ebook-info-detected li").Select(l => l.TextContent)));
        await page.FindAll("button").First(b => b.TextContent.Contains("Split into Sub-books")).ClickAsync(new());

        // The split writes three new books, so this assertion waits up to 10 seconds instead of
        // the default.
        page.WaitForAssertion(() => Assert.Equal(["Book I", "Book II", "Book III"], page.FindAll(".ebook-info-subbooks li").Select(l => l.TextContent)), TimeSpan.FromSeconds(10));
        // Checks the service's record of the split as well as what the page shows.
        Assert.Equal(3, (await ctx.Services.GetRequiredService<IBundleSplitService>().GetSplitChildrenAsync(parent.Id)).Count);
    }
}
