using Bunit;
using CyveRel.Services.EasyRead;
using CyveRel.Services.Ebook.State;
using CyveRel.Web.Framework;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using NxReader.Core.Contracts;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;

namespace CyveRel.Tests;

[Collection(AppDataCollection.Name)]
public sealed class EasyReadTests
{
    // A port nothing listens on: the AI endpoint is unreachable.
    private const string ClosedEndpoint = "http://127.0.0.1:9";

    /// <summary>
    /// Builds configuration overrides; an empty key is passed to test the case where no AI key is
    /// set.
    /// </summary>
    private static Dictionary<string, string?> Ai(string endpoint, string key = "test-key") =>
        new() { ["Ai:ApiKey"] = key, ["Ai:Endpoint"] = endpoint };

    private static Task<ReaderDictionaryLookupResult?> LookupAsync(IServiceProvider services, string word) =>
        services.GetRequiredService<IReaderDictionaryPlugin>().LookupAsync(
            new ReaderDictionaryLookupRequest { Word = word, SourceLanguage = "en", TargetLanguage = "de" });

    [Fact]
    public async Task Lookup_EnglishWordFromLexicon_WithoutAi()
    {
        AppDataCollection.NewUser();
        using var app = TestApp.Create(Ai(ClosedEndpoint, key: ""));
        using var scope = app.Services.CreateScope();

        // "Children" is found in the built-in lexicon under the headword "child", even though no
        // AI key is set.
        var result = await LookupAsync(scope.ServiceProvider, "Children");

        Assert.Equal("child", result!.Headword);
        Assert.Contains("young person", result.Definition);
        // A word missing from the lexicon gives null when no AI key is set.
        Assert.Null(await LookupAsync(scope.ServiceProvider, "blorptangle"));
    }

    [Fact]
    public async Task Lookup_WordOnlyTheAiKnows_IsThenServedFromTheCache()
    {
        AppDataCollection.NewUser();
        var (server, url) = await TestApp.StartServersAsync();
        using var app = TestApp.Create(Ai(url));
        using var scope = app.Services.CreateScope();

        var first = await LookupAsync(scope.ServiceProvider, "blorptangle");
        // Disposing the server here means the second lookup cannot reach the endpoint, so its
        // answer must come from the cache.
        await server.DisposeAsync();
        var second = await LookupAsync(scope.ServiceProvider, "blorptangle");

        Assert.Equal("blorptangle (German)", first!.Definition);
        Assert.Equal(first.Definition, second!.Definition);
    }

    [Fact]
    public async Task MissingWords_AFailedLookupIsNotRetriedAtOnce()
    {
        AppDataCollection.NewUser();
        var (server, url) = await TestApp.StartServersAsync();
        await using var _ = server;
        // No AI settings are passed: this test gives the key and endpoint on each call.
        using var app = TestApp.Create();
        var dictionary = app.Services.GetRequiredService<CompositeDictionaryProvider>();

        // The closed endpoint cannot answer, so the first call translates nothing.
        var failed = await dictionary.TranslateMissingWordsAsync(["snorkelwump"], "en", "de", "test-key", ClosedEndpoint);
        // This call goes straight to a working endpoint, but snorkelwump failed a moment ago and
        // is skipped; only grimblefax is translated.
        var retried = await dictionary.TranslateMissingWordsAsync(["snorkelwump", "grimblefax"], "en", "de", "test-key", url);

        Assert.Empty(failed);
        Assert.Equal(["grimblefax"], retried.Keys);
    }

    [Fact]
    public async Task Sentences_AreTranslatedCachedAndCleared()
    {
        AppDataCollection.NewUser();
        var (server, url) = await TestApp.StartServersAsync();
        using var app = TestApp.Create(Ai(url));
        using var scope = app.Services.CreateScope();
        var annotation = scope.ServiceProvider.GetRequiredService<IReaderAnnotationPlugin>();
        const string text = "The cat sat. The dog ran!";

        var batches = new List<int>();
        var streamed = await annotation.TranslateSentencesStreamingAsync(text, "en", "de",
            (batch, done, total) => { batches.Add(done); return Task.CompletedTask; });
        // After this, both later calls can get results only from the cache.
        await server.DisposeAsync();
        var cached = await annotation.TranslateSentencesAsync(text, "en", "de");
        await annotation.ClearSentenceCacheAsync(text, "en", ["de"]);
        var cleared = await annotation.TranslateSentencesAsync(text, "en", "de");

        Assert.Equal("[German] The dog ran!", streamed["The dog ran!"]);
        Assert.Equal([1, 2], batches);
        Assert.Equal(streamed, cached);
        // Once German is cleared from the cache and the server is gone, the translation returns
        // nothing.
        Assert.Empty(cleared);
    }

    [Fact]
    public async Task WordLearning_MarkAndAnswerMoveTheLevel()
    {
        AppDataCollection.NewUser();
        using var app = TestApp.Create();
        using var scope = app.Services.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IReaderWordLearningPlugin>();
        var learning = scope.ServiceProvider.GetRequiredService<IWordLearningService>();

        // The word is trimmed and lower-cased to "dog" for its reference id, and the given Krank
        // comes back unchanged.
        var marked = await plugin.MarkAsync(" Dog ", "ignored", "book-1");
        // Answering "failed" for a word not seen before gives the Krank "working".
        var failedNew = await plugin.AnswerAsync("cat", "failed", null, "book-1");
        // The saved entry is at level 8, was last answered two days ago and became due an hour
        // ago, so the pass below counts.
        await learning.SaveAsync(new CyveRel.Ebook.Core.WordLearningEntry
        {
            RefId = "owl", Level = 8, Ts = DateTime.UtcNow.AddDays(-2), Nrt = DateTime.UtcNow.AddHours(-1),
        });
        var passedDue = await plugin.AnswerAsync("owl", "passed", "almost", "book-1");
        var levelAfterPass = (await learning.GetAsync("owl"))!.Level;
        // Owl is answered again at once, with the Krank the pass returned, just after the previous
        // answer.
        await plugin.AnswerAsync("owl", "failed", passedDue.Krank, "book-1");

        Assert.Equal(("ignored", "dog"), (marked.Krank, marked.ReferenceId));
        Assert.Equal("working", failedNew.Krank);
        Assert.True(levelAfterPass > 8);
        // Within five minutes of the last answer the level stays.
        Assert.Equal(levelAfterPass, (await learning.GetAsync("owl"))!.Level);
    }

    [Fact]
    public async Task Wordbook_AddContainsRemove()
    {
        AppDataCollection.NewUser();
        using var app = TestApp.Create();
        using var scope = app.Services.CreateScope();
        var wordbook = scope.ServiceProvider.GetRequiredService<IReaderWordbookPlugin>();

        await wordbook.SaveWordAsync("Lantern", "book-1");
        // The word was saved as "Lantern" and is found as "lantern", so the check ignores case.
        var saved = await wordbook.IsWordSavedAsync("lantern");
        await wordbook.RemoveWordAsync("Lantern");

        Assert.True(saved);
        Assert.False(await wordbook.IsWordSavedAsync("lantern"));
    }

    [Fact]
    public async Task Digest_IsGeneratedThenReadBack_AndNeedsAKey()
    {
        AppDataCollection.NewUser();
        var (server, url) = await TestApp.StartServersAsync();
        await using var _ = server;
        using var app = TestApp.Create();
        var digests = app.Services.GetRequiredService<IReaderDigestProvider>();
        var request = new ReaderDigestGenerateRequest
        {
            BookId = "book-1", ChapterIndex = 2, PrimaryLanguage = "en", SecondaryLanguage = "de",
            ChapterText = "<p>The lighthouse keeper woke early. The lighthouse stood alone.</p>",
            ApiKey = "test-key", Endpoint = url,
        };

        var generated = await digests.GenerateAsync(request);
        var readBack = await digests.GetAsync("book-1", 2);

        Assert.StartsWith("The lighthouse keeper woke early.", generated!.SummaryPrimary);
        Assert.Contains("lighthouse", generated.KeywordsPrimary);
        // The digest is stored under the book id and chapter index, so reading it back returns the
        // same Id.
        Assert.Equal(generated.Id, readBack!.Id);
        // A request without an ApiKey throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            digests.GenerateAsync(new ReaderDigestGenerateRequest { BookId = "book-1", Endpoint = url }));
    }

    [Fact]
    public async Task NoKey_MakesNoAiCall()
    {
        AppDataCollection.NewUser();
        var calls = new CountingHandler();
        // The app is rebuilt with a registered HttpClient that counts requests; the key is empty
        // and the endpoint is the closed port.
        using var app = TestApp.Create(Ai("http://127.0.0.1:9", key: "")).WithWebHostBuilder(builder =>
            builder.ConfigureTestServices(services => services.AddSingleton(new HttpClient(calls))));
        using var scope = app.Services.CreateScope();
        var annotation = scope.ServiceProvider.GetRequiredService<IReaderAnnotationPlugin>();

        await LookupAsync(scope.ServiceProvider, "blorptangle");
        await annotation.TranslateWordsAsync("Blorptangle meets snorkelwump.", "en", "de");
        await annotation.TranslateSentencesAsync("Blorptangle meets snorkelwump.", "en", "de");

        // No request reached the counting client, so with an empty key none of the three calls
        // sent one through it.
        Assert.Equal(0, calls.Count);
    }

    [Fact]
    public async Task TranslationSettings_CustomEndpointIsTheTranslationProfile()
    {
        // This test uses a bUnit context with the app's services and empty configuration, not
        // TestApp.
        await using var ctx = new BunitContext();
        ctx.Services.AddCyveRelApp(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
        var group = ctx.Render<CyveRel.Web.Framework.Components.Settings.TranslationAiSettingsGroup>();

        group.Find("select.translation-ai-mode").Change("Custom");
        group.Find("input.translation-ai-endpoint").Change("http://127.0.0.1:5090");

        // The resolver reflects the mode and endpoint just set through the component, so the
        // effective profile follows the settings form.
        var profile = ctx.Services.GetRequiredService<CyveRel.Services.Translation.ITranslationAiProfileResolver>().Resolve();
        Assert.Equal("http://127.0.0.1:5090", profile.Endpoint);
        Assert.Contains("http://127.0.0.1:5090", group.Find(".translation-ai-effective").TextContent);
    }

    /// <summary>
    /// Counts every request and answers each one with a 500 status, so nothing goes out over the
    /// network.
    /// </summary>
    private sealed class CountingHandler : HttpMessageHandler
    {
        public int Count;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Increments the count atomically, because requests may arrive on several threads.
            Interlocked.Increment(ref Count);
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError));
        }
    }
}
