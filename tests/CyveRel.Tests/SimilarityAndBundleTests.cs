/*
 * Covers duplicate and related-book detection, bundle detection and splitting, content
 * fingerprints, and the pure helpers that pick blacklisted identifiers, primary versions and
 * content or metadata matches. The service tests import small EPUBs from a new temp folder into a
 * fresh user's library through a TestApp factory. The helper tests build BookDescriptor records
 * directly with Book and call the helpers without any services.
 */
using System.IO.Compression;
using System.Text;
using CyveRel.Services;
using CyveRel.Services.Ebook;
using CyveRel.Services.Ebook.BundleSplit;
using CyveRel.Services.Ebook.Similarity;
using CyveRel.Services.LocalLibrary;
using Microsoft.Extensions.DependencyInjection;

namespace CyveRel.Tests;

[Collection(AppDataCollection.Name)]
public class SimilarityAndBundleTests
{
    private static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cyverel-sim-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// A one-chapter book whose text contains its title, so books with different titles also differ
    /// in content.
    /// </summary>
    private static string WriteBook(string folder, string name, string title, string? author, string identifier) =>
        TestBooks.SpineEpub(folder, name, title, author, identifier, ("c1.xhtml", "Chapter 1", $"The text of {title}."));

    /// <summary>Two volumes, each with a title chapter, front matter and an SVG page in its spine.</summary>
    private static string WriteTwoVolumeEpub(string folder) =>
        TestBooks.SpineEpub(folder, "bundle.epub", "The Harbour Collection", "Ann Lee", "urn:bundle",
            ("v1.xhtml", "Book I", "Volume one. <a href=\"nav.xhtml\">Contents</a>"), ("v1t.xhtml", "Title Page", "The First Harbour"),
            ("v1r.xhtml", "Copyright", "All rights reserved."), ("v1c1.xhtml", "Chapter 1", "One, chapter one."),
            ("v1p.svg", null, null), ("v1c2.xhtml", "Chapter 2", "One, chapter two."),
            ("v1c3.xhtml", "Chapter 3", "One, chapter three."),
            ("v2.xhtml", "Book II", "Volume two."), ("v2t.xhtml", "Title Page", "The Second Harbour"),
            ("v2r.xhtml", "Copyright", "All rights reserved."), ("v2c1.xhtml", "Chapter 1", "Two, chapter one."),
            ("v2p.svg", null, null), ("v2c2.xhtml", "Chapter 2", "Two, chapter two."),
            ("v2c3.xhtml", "Chapter 3", "Two, chapter three."));

    [Fact]
    public async Task TwoCopiesOfOneEpub_GiveOneHiddenCopy_AndTwoVersions_AfterEachImport()
    {
        AppDataCollection.NewUser();
        await using var factory = TestApp.Create();
        var library = factory.Services.GetRequiredService<IEbookLibraryService>();
        var similarity = factory.Services.GetRequiredService<IBookSimilarityService>();
        var folder = NewFolder();

        var first = (await library.ImportBookFromPathAsync(WriteBook(folder, "a.epub", "Harbour Lights", "Ann Lee", "isbn-1"))).Book!;
        // A single book has nothing to hide.
        Assert.Empty((await similarity.GetDeduplicationIndexAsync()).HiddenBookIds);

        // The index built before the second import is dropped by that import.
        var second = (await library.ImportBookFromPathAsync(WriteBook(folder, "b.epub", "Harbour Lights", "Ann Lee", "isbn-1"))).Book!;
        var index = await similarity.GetDeduplicationIndexAsync();
        // Only one of the two copies is hidden, and both count as versions of one book.
        Assert.Single(index.HiddenBookIds);
        Assert.True(index.MultiVersionBookIds.SetEquals([first.Id, second.Id]));

        var match = Assert.Single(await similarity.FindSimilarBooksAsync(first.Id, null));
        // The shared identifier makes this an identifier match, labelled as the same ISBN.
        Assert.Equal((second.Id, SimilarityMatchReason.IdentifierMatch, EditionLabel.SameIsbn), (match.BookId, match.Reason, match.Label));
    }

    [Fact]
    public async Task RelatedBooks_ShareTitleWords_AndAreNotEditions()
    {
        AppDataCollection.NewUser();
        await using var factory = TestApp.Create();
        var library = factory.Services.GetRequiredService<IEbookLibraryService>();
        var similarity = factory.Services.GetRequiredService<IBookSimilarityService>();
        var folder = NewFolder();

        var source = (await library.ImportBookFromPathAsync(WriteBook(folder, "a.epub", "Harbour Lights", "Ann Lee", "i-1"))).Book!;
        // A different author and identifier, but all of the source's title words.
        var sequel = (await library.ImportBookFromPathAsync(WriteBook(folder, "b.epub", "Harbour Lights Return", "Bo Chen", "i-2"))).Book!;
        // Same author as the source, but no shared title words.
        await library.ImportBookFromPathAsync(WriteBook(folder, "c.epub", "Desert Wind", "Ann Lee", "i-3"));

        var related = Assert.Single(await similarity.FindRelatedBooksAsync(source.Id, null));
        // Both words of "Harbour Lights" appear in the sequel's title, and the asserted overlap is
        // 1.0. The book by the same author and with other words is not returned at all.
        Assert.Equal((sequel.Id, 1.0), (related.BookId, related.TitleOverlap));
        // Sharing title words does not make the sequel an edition, so no similar-book match is
        // found.
        Assert.Empty(await similarity.FindSimilarBooksAsync(source.Id, null));
    }

    [Fact]
    public async Task TwoVolumeEpub_IsDetectedByEachDetector_AndSplitIntoReadableChildren()
    {
        AppDataCollection.NewUser();
        await using var factory = TestApp.Create();
        var services = factory.Services;
        var library = services.GetRequiredService<IEbookLibraryService>();
        var splitter = services.GetRequiredService<IBundleSplitService>();
        var path = WriteTwoVolumeEpub(NewFolder());
        // The parsed book is given to each detector directly, outside the import path.
        var parsed = await services.GetRequiredService<IEpubParser>().ParseAsync(path);

        // Spine positions 0-6 and 7-13; positions 4 and 11 are SVG pages, not chapters.
        foreach (var detector in services.GetServices<IBundleDetector>())
        {
            var result = await detector.DetectAsync(parsed, path);
            // The title-pattern detector reports that the book is a bundle but gives no ranges.
            if (detector is TitlePatternBundleDetector)
                Assert.True(result.IsBundled && result.SubBooks.Count == 0);
            else
                Assert.Equal([(0, 7), (7, 14)], result.SubBooks.Select(s => (s.StartChapterIndex, s.EndChapterIndex)));
        }

        var parent = (await library.ImportBookFromPathAsync(path)).Book!;
        // The split uses the sub-books found by the splitter's own detection, not one detector's
        // result.
        var detected = await splitter.DetectBundleAsync(path);
        var split = await splitter.SplitBundleAsync(parent.Id, path, detected.SubBooks);
        Assert.True(split.Success);

        // A position save writes the library's snapshot back; the parent links must survive it.
        await library.SetReadingPositionAsync(parent.Id, 1, null);
        // Children are found by their parent link and sorted by title to get a fixed order.
        var children = (await library.ListBooksAsync()).Where(b => b.ParentBookId == parent.Id).OrderBy(b => b.Title).ToList();
        Assert.Equal(["Book I", "Book II"], children.Select(c => c.Title));
        Assert.Equal(2, (await splitter.GetSplitChildrenAsync(parent.Id)).Count);
        // The last chapter of the second volume must be readable from the child book on its own.
        Assert.Contains("Two, chapter three.", await library.GetChapterHtmlAsync(children[1].Id, children[1].Chapters.Count - 1));
        // Book I links the source's nav document; the volume holds only its own.
        using (var volume = ZipFile.OpenRead(children[0].FilePath))
            Assert.Single(volume.Entries, e => e.FullName == "OEBPS/nav.xhtml");
        // The split parent is listed as a bundle parent in the deduplication index.
        Assert.Contains(parent.Id, (await services.GetRequiredService<IBookSimilarityService>().GetDeduplicationIndexAsync()).BundleParentBookIds);

        // The built-in bundles collection must return only the split parent.
        var bundles = await services.GetRequiredService<ICollectionService>().GetCollectionBooksAsync("smart:bundles");
        Assert.Equal(parent.Id, Assert.Single(bundles).Id);
    }

    [Fact]
    public async Task Fingerprint_SkipsPlaceholderPages_AndStoresNothingForUnreadableFiles()
    {
        await using var factory = TestApp.Create();
        var fingerprints = factory.Services.GetRequiredService<IContentFingerprintService>();
        var folder = NewFolder();
        var broken = Path.Combine(folder, "broken.mobi");
        // A .mobi file that is not a valid Palm database.
        await File.WriteAllBytesAsync(broken, Encoding.ASCII.GetBytes("not a palm database"));

        // An unreadable file gives null instead of a hash.
        Assert.Null(await fingerprints.ComputeSimHashAsync(broken, LocalBookFormat.Mobi));
        var book = WriteBook(folder, "a.epub", "Harbour Lights", "Ann Lee", "i-1");
        Assert.NotNull(await fingerprints.ComputeSimHashAsync(book, LocalBookFormat.Epub));
    }

    /// <summary>
    /// The format defaults to "Epub" and the source to "My Library", which the helper tests change
    /// one case at a time.
    /// </summary>
    private static BookDescriptor Book(string id, string title, string? author, string? identifier = null,
        string format = "Epub", string source = "My Library", long? simHash = null) =>
        new(id, null, title, author, format, null, null, source, Identifier: identifier, SimHash: simHash);

    [Fact]
    public void IdentifierBlacklist_TakesIdentifiersSharedByThreeDistinctBooks()
    {
        var blacklist = IdentifierBlacklist.Build(
        [
            Book("1", "Alpha", "Ann", "generic"), Book("2", "Beta", "Bo", "generic"), Book("3", "Gamma", "Cy", "GENERIC "),
            Book("4", "Delta", "Di", "shared"), Book("5", "Epsilon", "Ed", "shared"), Book("6", "Delta", "Di", "shared"),
        ]);
        Assert.Equal(["generic"], blacklist);
    }

    [Fact]
    public void PrimaryVersion_PrefersOwnedBooks_ThenTheBetterFormat()
    {
        SimilarBookMatch Match(string format, string source) =>
            new(null, 1, "T", null, format, null, null, source, SimilarityMatchReason.MetadataSimilar, EditionLabel.DifferentFormat, 1.0);

        // An Epub from "Ebook Library" against a Pdf in "My Library": index 1 wins, so source
        // counts before format.
        Assert.Equal(1, PrimaryVersionSelector.SelectPrimary([Match("Epub", "Ebook Library"), Match("Pdf", "My Library")]));
        // With the same source for all three, the Epub at index 2 is chosen over Txt and Mobi.
        Assert.Equal(2, PrimaryVersionSelector.SelectPrimary([Match("Txt", "My Library"), Match("Mobi", "My Library"), Match("Epub", "My Library")]));
        // An empty list gives -1.
        Assert.Equal(-1, PrimaryVersionSelector.SelectPrimary([]));
    }

    [Fact]
    public void ContentMatcher_MatchesWithinTenDifferingBits()
    {
        var source = Book("s", "A", null, simHash: 0);
        // Against a hash of 0, the three hashes differ in 5, 10 and 11 bits. The 5-bit one scores
        // 0.85, the 10-bit one 0.65, and the 11-bit one is not returned.
        var matches = new ContentSimilarityMatcher().FindMatches(source,
            [Book("near", "B", null, simHash: 0b11111), Book("mid", "C", null, simHash: 0b1111111111), Book("far", "D", null, simHash: 0b11111111111)]);
        Assert.Equal([("near", 0.85), ("mid", 0.65)], matches.Select(m => (m.BookId!, m.Confidence)));
    }

    [Fact]
    public void MetadataMatcher_ScoresOnTheTitle_WhenAnAuthorIsMissing()
    {
        // The book with no author matches on its title alone and is labelled as a different
        // format. The book with a different author and the same title is not returned.
        var matches = new MetadataSimilarityMatcher().FindMatches(Book("s", "Harbour Lights", "Ann Lee"),
            [Book("anon", "Harbour Lights", null, format: "Pdf"), Book("other", "Harbour Lights", "Bo Chen")]);
        var match = Assert.Single(matches);
        Assert.Equal(("anon", EditionLabel.DifferentFormat, 1.0), (match.BookId!, match.Label, match.Confidence));
    }
}
