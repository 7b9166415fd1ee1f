/*
 * Exercises SqliteLibraryIndexStore against a fresh per-user data directory, so each test starts
 * from an empty index. The tests cover saving and loading a snapshot and editing collection
 * membership. They also cover grouped browsing with search and paging, the wordbook and
 * word-learning records, the AI dictionary cache with its failed-lookup table, chapter digests and
 * per-book reader state. The last test shows through its asserted results that changing the
 * current user changes which database the same store instance reads. Membership in
 * AppDataCollection keeps these tests from running in parallel with other tests that switch the
 * shared current user.
 */
using System.Globalization;
using System.Text.Json;
using CyveRel.Ebook.Core;
using CyveRel.Services;
using CyveRel.Services.EasyRead.Models;
using CyveRel.Services.Ebook;
using CyveRel.Services.Ebook.FormatAdapters;
using CyveRel.Services.LocalLibrary;
using Microsoft.Data.Sqlite;

namespace CyveRel.Tests;

[Collection(AppDataCollection.Name)]
public class SqliteLibraryIndexStoreTests
{
    /// <summary>
    /// Fixed timestamp with a +2 hour offset. The round-trip test compares JSON, so the offset has
    /// to come back from storage unchanged.
    /// </summary>
    private static readonly DateTimeOffset T = new(2024, 5, 1, 8, 30, 0, TimeSpan.FromHours(2));

    /// <summary>
    /// Switches to a new, empty user before building the store, so no test sees another test's
    /// rows.
    /// </summary>
    private static SqliteLibraryIndexStore NewUserStore()
    {
        AppDataCollection.NewUser();
        return new SqliteLibraryIndexStore();
    }

    /// <summary>
    /// Minimal book whose path comes from its id, so "b2" gets "/books/b2.epub", with no chapters
    /// and empty identifier and cover. Authors and Languages stay null unless given, which lets the
    /// browse test mix books that use only the single fields with books that also carry lists.
    /// </summary>
    private static BookRecord Book(string id, string title, string author, string language,
        IReadOnlyList<string>? authors = null, IReadOnlyList<string>? languages = null)
        => new(id, $"/books/{id}.epub", title, author, language, "", "", T, null, [], Authors: authors, Languages: languages);

    [Fact]
    public async Task Snapshot_RoundTrips_AndCollectionBooksChangeInPlace()
    {
        var store = NewUserStore();
        // Fills every optional BookRecord field and adds a position, a bookmark, a user collection
        // and a smart collection with a null colour and no books. The round trip therefore checks
        // that each of these is persisted.
        var snapshot = new LibraryIndexSnapshot(
            [
                new BookRecord("b1", "/books/a.pdf", "Alpha", "Ann", "en", "urn:a", "cover.jpg", T, T.AddDays(1),
                    [new BookChapter(0, "c0.xhtml", "One"), new BookChapter(1, "c1.xhtml", "Two")],
                    ParentBookId: "b0", Format: DocumentFormat.Pdf, CoverImagePath: "/covers/a.png",
                    Authors: ["Ann", "Bob"], Languages: ["en"], Publishers: ["Pub"], Subjects: []),
                Book("b2", "Beta", "Cy", "fr"),
            ],
            [new ReadingPosition("b1", 1, "epubcfi(/6/4)", T)],
            [new BookmarkEntry("m1", "b1", 1, "epubcfi(/6/4)", "note", T)],
            [
                new BookCollection("c1", "Favourites", "#FF0000", BookCollectionKind.User, null, T, ["b1", "b2"], "my-library"),
                new BookCollection("c2", "Bundles", null, BookCollectionKind.Smart, "bundles", T, []),
            ]);

        await store.SaveAsync(snapshot);
        // Serializing both sides compares list members by content, which record equality on the
        // list properties would not do.
        Assert.Equal(JsonSerializer.Serialize(snapshot), JsonSerializer.Serialize(await store.LoadAsync()));

        // Removing b1 and adding it back puts it after b2, so BookIds keeps insertion order.
        // Adding b2 again leaves a single b2, and adding to the unknown "missing" id creates no
        // collection.
        await store.RemoveCollectionBookAsync("c1", "b1");
        await store.AddCollectionBookAsync("c1", "b1");
        await store.AddCollectionBookAsync("c1", "b2");
        await store.AddCollectionBookAsync("missing", "b1");
        var collections = (await store.LoadAsync()).Collections!;
        Assert.Equal(["c1", "c2"], collections.Select(c => c.Id));
        Assert.Equal(["b2", "b1"], collections[0].BookIds);
        Assert.Empty(collections[1].BookIds);
    }

    [Fact]
    public async Task Browse_GroupsByLanguageAndAuthor_WithSearchAndPaging()
    {
        // Pins the culture so the expected order ("alpha" before "Delta") and case-insensitive
        // matching ("ANN" finding "Ann") do not depend on the test machine.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        var store = NewUserStore();
        await store.SaveAsync(new LibraryIndexSnapshot(
            [
                Book("1", "Gamma", "Ann", "", languages: ["en-US"]),
                Book("2", "alpha", "Bob", "", authors: ["Bob", "Ann"], languages: ["English"]),
                Book("3", "Beta", "Cy", "fr"),
                Book("4", "Delta", "ann", "", languages: ["eng", "en"]),
                Book("5", "Epsilon", "", "Old English"),
            ], [], []));

        // en-US, English and eng all fall under "en"; book 4 counts once. A value that is no
        // language tag is a group of its own.
        Assert.Equal([new BrowseGroup("en", 3), new BrowseGroup("fr", 1), new BrowseGroup("Old English", 1)],
            await store.ListGroupsAsync(BrowseDimension.Language, null, 10, 0));
        // Epsilon's raw single language value "Old English" forms its own group and holds only
        // that book.
        Assert.Equal(["Epsilon"], (await store.ListBooksByGroupAsync(BrowseDimension.Language, "Old English", null, 10, 0)).Select(b => b.Title));
        // "fren" is not contained in the tag "fr", yet it finds that group, so group search
        // reaches beyond the raw tag text.
        Assert.Equal([new BrowseGroup("fr", 1)], await store.ListGroupsAsync(BrowseDimension.Language, "fren", 10, 0));
        // Books 1, 2 and 4 fall into "en" and are listed by title ignoring case.
        Assert.Equal(["alpha", "Delta", "Gamma"],
            (await store.ListBooksByGroupAsync(BrowseDimension.Language, "en", null, 10, 0)).Select(b => b.Title));

        // Ann counts 3: book 1 by its single author, book 2 through its authors list, and book 4's
        // "ann" folded into the same group. Book 5's empty author produces no group.
        Assert.Equal([new BrowseGroup("Ann", 3), new BrowseGroup("Bob", 1), new BrowseGroup("Cy", 1)],
            await store.ListGroupsAsync(BrowseDimension.Author, null, 10, 0));
        // A limit of 1 with an offset of 1 returns only the second group in sort order.
        Assert.Equal([new BrowseGroup("Bob", 1)], await store.ListGroupsAsync(BrowseDimension.Author, null, 1, 1));
        // Counting uses the same search as listing, and "bo" matches only Bob.
        Assert.Equal(1, await store.CountGroupsAsync(BrowseDimension.Author, "bo"));
        // The group name is matched without regard to case.
        Assert.Equal(3, await store.CountBooksByGroupAsync(BrowseDimension.Author, "ANN", null));
        // The in-group search "bob" finds "alpha" through its author list, not its title.
        Assert.Equal(["alpha"], (await store.ListBooksByGroupAsync(BrowseDimension.Author, "Ann", "bob", 10, 0)).Select(b => b.Title));
        // "GAM" matches the title "Gamma" ignoring case, giving 1 of Ann's 3 books.
        Assert.Equal(1, await store.CountBooksByGroupAsync(BrowseDimension.Author, "Ann", "GAM"));
    }

    [Fact]
    public async Task Wordbook_AndWordLearning_KeepOneEntryPerKey()
    {
        var store = NewUserStore();
        await store.AddToWordbookAsync("quay", "b1");
        // Adding a word already present keeps the first entry, so quay stays tied to b1.
        await store.AddToWordbookAsync("quay", "b2");
        await store.AddToWordbookAsync("serendipity", null);
        await store.RemoveFromWordbookAsync("serendipity");
        var quay = Assert.Single(await store.GetAllWordbookAsync());
        Assert.Equal(("quay", "b1"), (quay.Word, quay.BookId));
        Assert.True(await store.WordbookContainsAsync("quay"));
        Assert.False(await store.WordbookContainsAsync("serendipity"));

        var nrt = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // Nrt is stored with DateTimeKind.Utc, and a later check asserts that the kind survives
        // the round trip.
        await store.SaveWordLearningAsync(new WordLearningEntry { RefId = "r1", Level = 3, Nrt = nrt, PassTimes = 2 });
        // Level is never set here, so it must come back null rather than 0.
        await store.SaveWordLearningAsync(new WordLearningEntry { RefId = "r2", Memo = "memo" });
        var r1 = (await store.GetWordLearningAsync("r1"))!;
        r1.Level = 4;
        // Saving an entry that was read back updates it in place; the batch later holds r1 once,
        // with level 4.
        await store.SaveWordLearningAsync(r1);

        // Unknown ids such as r3 are left out of the result rather than returned as null entries.
        var batch = await store.GetWordLearningBatchAsync(["r1", "r2", "r3"]);
        Assert.Equal(["r1", "r2"], batch.Select(e => e.RefId).Order());
        var saved = batch.Single(e => e.RefId == "r1");
        Assert.Equal((4, nrt, DateTimeKind.Utc, 2), (saved.Level, saved.Nrt, saved.Nrt.Kind, saved.PassTimes));
        Assert.Null(batch.Single(e => e.RefId == "r2").Level);
        Assert.Null(await store.GetWordLearningAsync("r3"));
    }

    [Fact]
    public async Task AiDictionary_CachesEntries_AndSkipsFailedWordsUntilTheirRetryTime()
    {
        var store = NewUserStore();
        // Saved under "Apple" but later found with "apple", so the lookup key ignores case. The
        // hits dictionary is keyed by the requested spelling.
        await store.SaveAiDictBatchAsync("en", "zh", new Dictionary<string, DictionaryEntry>
        {
            ["Apple"] = new() { Hw = "apple", Def = "苹果", RefId = "ai:en:zh:apple", FreqRank = 5 },
        });
        await store.SaveAiDictEntryAsync("pear", "en", "zh", new DictionaryEntry { Hw = "pear", IsPropNoun = true });

        var hits = await store.GetAiDictBatchAsync(["apple", "pear", "plum"], "en", "zh");
        Assert.Equal(2, hits.Count);
        Assert.Equal(("苹果", "ai:en:zh:apple", 5), (hits["apple"].Def, hits["apple"].RefId, hits["apple"].FreqRank));
        Assert.True(hits["pear"].IsPropNoun);
        // Entries are keyed by the language pair as well, so en→ja misses an en→zh entry.
        Assert.Null(await store.GetAiDictEntryAsync("apple", "en", "ja"));

        string[] words = ["plum", "kiwi", "fig"];
        // Recorded failures are removed from later filter results for the same pair only, until
        // cleared or until their retry time passes.
        await store.RecordFailedLookupsAsync(["plum", "fig"], "en", "zh");
        Assert.Equal(["kiwi"], await store.FilterFailedWordsAsync(words, "en", "zh"));
        Assert.Equal(words, await store.FilterFailedWordsAsync(words, "en", "ja"));
        await store.ClearFailedLookupsAsync(["fig"], "en", "zh");
        // Clearing fig returns it to the results, and the input order is kept.
        Assert.Equal(["kiwi", "fig"], await store.FilterFailedWordsAsync(words, "en", "zh"));

        // The retry time passes.
        await using (var conn = new SqliteConnection($"Data Source={AppDataPaths.CombineUser("ebook-library-index.db")}"))
        {
            await conn.OpenAsync();
            var cmd = conn.CreateCommand();
            // Moves every retry time one minute into the past, in round-trip "O" format. After
            // that all words pass the filter again, showing that a failure only blocks a word
            // until its retry_at. The file and table names must match those the store uses.
            cmd.CommandText = "UPDATE ai_dict_failed SET retry_at = $past";
            cmd.Parameters.AddWithValue("$past", DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        Assert.Equal(words, await store.FilterFailedWordsAsync(words, "en", "zh"));
    }

    [Fact]
    public async Task ChapterDigest_IsSavedAndReadBack_OnePerChapter()
    {
        var store = NewUserStore();
        Assert.Null(await store.GetChapterDigestAsync("b1", 2));
        var digest = new ChapterDigest("d1", "b1", 2, "en", "zh", "Summary", "摘要", ["k1", "k2"], ["关键"],
            [new ChapterDigestQA("Q?", "A.")], [], T);
        // An older digest with another id for the same book and chapter; the next save replaces
        // it, leaving one digest per chapter.
        await store.SaveChapterDigestAsync(digest with { Id = "old", SummaryPrimary = "Old" });
        await store.SaveChapterDigestAsync(digest);

        Assert.Equal(JsonSerializer.Serialize(digest), JsonSerializer.Serialize(await store.GetChapterDigestAsync("b1", 2)));
        Assert.Null(await store.GetChapterDigestAsync("b1", 3));
    }

    [Fact]
    public async Task ReaderState_KeepsEasyReadModeCfiFragmentsAndLatestPagination()
    {
        var store = NewUserStore();
        // A book with no stored mode reads as 0.
        Assert.Equal(0, await store.GetBookEasyReadModeAsync("b1"));
        await store.SetBookEasyReadModeAsync("b1", 2);
        Assert.Equal((2, 0), (await store.GetBookEasyReadModeAsync("b1"), await store.GetBookEasyReadModeAsync("b2")));

        await store.SaveCfiFragmentsJsonAsync("b1", "[1]");
        Assert.Equal("[1]", await store.GetCfiFragmentsJsonAsync("b1"));
        // Saving null clears the stored fragments instead of storing a value.
        await store.SaveCfiFragmentsJsonAsync("b1", null);
        Assert.Null(await store.GetCfiFragmentsJsonAsync("b1"));

        await store.SavePaginationCacheBySignatureAsync("b1", "s1", "{}", "pages-1");
        // The latest cache is the most recently saved signature. After s2 is deleted, it falls
        // back to s1.
        await store.SavePaginationCacheBySignatureAsync("b1", "s2", "{}", "pages-2");
        Assert.Equal("pages-1", await store.GetPaginationCacheBySignatureAsync("b1", "s1"));
        Assert.Equal("pages-2", await store.GetLatestPaginationCacheBySignatureAsync("b1"));
        await store.DeletePaginationCacheBySignatureAsync("b1", "s2");
        Assert.Equal("pages-1", await store.GetLatestPaginationCacheBySignatureAsync("b1"));
    }

    [Fact]
    public async Task EachUser_HasTheirOwnIndex()
    {
        // Built before any user is chosen and reused across users, so the store must find the
        // current user's database on each call.
        var store = new SqliteLibraryIndexStore();
        var first = AppDataCollection.NewUser();
        await store.SaveAsync(new LibraryIndexSnapshot([Book("b1", "Alpha", "Ann", "en")], [], []));
        await store.AddToWordbookAsync("quay", null);

        AppDataCollection.NewUser();
        Assert.Empty((await store.LoadAsync()).Books);
        Assert.False(await store.WordbookContainsAsync("quay"));

        // Switches back to the id that the first NewUser call returned; that user's book and word
        // are still there.
        AppDataPaths.SetCurrentUser(first);
        Assert.Equal("Alpha", Assert.Single((await store.LoadAsync()).Books).Title);
        Assert.True(await store.WordbookContainsAsync("quay"));
    }
}
