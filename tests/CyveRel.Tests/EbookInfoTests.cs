using System.IO.Compression;
using System.Text;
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
    private static string WriteEpub(string folder, string title, params string[] chapters)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".epub");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string text) { using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)); w.Write(text); }
        Add("mimetype", "application/epub+zip");
        Add("META-INF/container.xml", """<?xml version="1.0"?><container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container"><rootfiles><rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/></rootfiles></container>""");
        var (manifest, spine, nav) = (new StringBuilder(), new StringBuilder(), new StringBuilder());
        var open = false;
        for (var i = 0; i < chapters.Length; i++)
        {
            manifest.Append($"""<item id="c{i}" href="c{i}.xhtml" media-type="application/xhtml+xml"/>""");
            spine.Append($"""<itemref idref="c{i}"/>""");
            Add($"OEBPS/c{i}.xhtml", $"""<html xmlns="http://www.w3.org/1999/xhtml"><head><title>{chapters[i]}</title></head><body><p>{chapters[i]} of {title}.</p></body></html>""");
            var volume = chapters[i].StartsWith("Book ");
            if (volume && open) nav.Append("</ol></li>");
            nav.Append($"""<li><a href="c{i}.xhtml">{chapters[i]}</a>{(volume ? "<ol>" : "</li>")}""");
            open |= volume;
        }
        if (open) nav.Append("</ol></li>");
        Add("OEBPS/content.opf", $"""<?xml version="1.0"?><package xmlns="http://www.idpf.org/2007/opf" version="3.0" unique-identifier="uid"><metadata xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:identifier id="uid">urn:{Guid.NewGuid()}</dc:identifier><dc:title>{title}</dc:title><dc:creator>Ann Lee</dc:creator><dc:language>en</dc:language></metadata><manifest><item id="nav" href="nav.xhtml" media-type="application/xhtml+xml" properties="nav"/>{manifest}</manifest><spine>{spine}</spine></package>""");
        Add("OEBPS/nav.xhtml", $"""<?xml version="1.0"?><html xmlns="http://www.w3.org/1999/xhtml" xmlns:epub="http://www.idpf.org/2007/ops"><body><nav epub:type="toc"><ol>{nav}</ol></nav></body></html>""");
        return path;
    }

    private static BunitContext NewContext()
    {
        AppDataCollection.NewUser();
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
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
        page.WaitForAssertion(() => Assert.Equal("Harbour Lights", page.Find(".ebook-info-title").TextContent));
        Assert.Contains(book.FilePath, page.Markup);

        await page.FindAll("button").First(b => b.TextContent.Contains("Edit Info")).ClickAsync(new());
        page.Find(".edit-title").Change("Harbour Nights");
        await page.Find(".sx-dialog-footer button").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Equal("Harbour Nights", page.Find(".ebook-info-title").TextContent));
        Assert.Equal("Harbour Nights", (await library.ListBooksAsync()).Single().Title);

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
        File.Copy(path, Path.Combine(folder, "copy.epub"));
        await local.AddRootAsync(folder);
        var startedAt = DateTimeOffset.UtcNow;
        await local.StartScanAsync();
        for (var i = 0; i < 600 && (await local.GetScanStatusAsync()) is var s && !(s.UpdatedAt >= startedAt && s.State == ScanRunState.Completed); i++)
            await Task.Delay(50);
        var scanned = (await local.ListBooksAsync(null, 10, 0)).Single(b => b.FilePath == path);

        var page = ctx.Render<EbookInfo>(p => p.Add(x => x.LocalId, scanned.Id));
        page.WaitForAssertion(() => Assert.Equal("Desert Wind", page.Find(".ebook-info-title").TextContent));
        Assert.Contains(folder, page.Markup);
        Assert.Contains(scanned.RelativePath, page.Markup);
        Assert.Equal(Path.Combine(folder, "copy.epub"), page.Find(".ebook-info-copies li").TextContent);
    }

    [Fact]
    public async Task Split_OfATwoVolumeEpub_YieldsTwoSubBooks()
    {
        await using var ctx = NewContext();
        var path = WriteEpub(TestBooks.NewFolder(), "The Harbour Collection",
            "Book I", "Chapter 1", "Chapter 2", "Chapter 3", "Book II", "Chapter 1", "Chapter 2", "Chapter 3");
        var parent = (await ctx.Services.GetRequiredService<IEbookLibraryService>().ImportBookFromPathAsync(path)).Book!;

        var page = ctx.Render<EbookInfo>(p => p.Add(x => x.BookId, parent.Id));
        page.WaitForAssertion(() => Assert.Contains("Bundle Detection", page.Markup));
        await page.FindAll("button").First(b => b.TextContent.Contains("Bundle Detection")).ClickAsync(new());
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".ebook-info-detected li").Count));
        await page.FindAll("button").First(b => b.TextContent.Contains("Split into Sub-books")).ClickAsync(new());

        page.WaitForAssertion(() => Assert.Equal(["Book I", "Book II"], page.FindAll(".ebook-info-subbooks li").Select(l => l.TextContent)), TimeSpan.FromSeconds(10));
        Assert.Equal(2, (await ctx.Services.GetRequiredService<IBundleSplitService>().GetSplitChildrenAsync(parent.Id)).Count);
    }
}
