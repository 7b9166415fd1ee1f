/*
 * Tests the web reader against loopback servers. A slim site serves the article page, an image and
 * a fake chat-completions endpoint, and TestApp composes the app with AI either pointed at that
 * site or turned off with an empty API key. The tests cover saving extracted articles (cleaning,
 * image embedding, one article per URL), article collections, and the browser page rendered
 * through bUnit with the app's own services. They also cover the rule-based content filter with
 * its doubtful blocks, site profiles, and the AI cleaner's empty result on failed replies. Tests
 * that keep data first switch to a new user.
 */
using System.Net;
using Bunit;
using CyveRel.Components.Pages;
using CyveRel.Services.WebReader;
using CyveRel.Services.WebReader.Cleaning;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core.Services;

namespace CyveRel.Tests;

[Collection(AppDataCollection.Name)]
public sealed class WebReaderTests
{
    /// <summary>
    /// Wraps the article in a nav and a footer and places a share bar and a related block inside
    /// it. The first test shows that the related block is dropped only when AI cleaning is on.
    /// </summary>
    private const string Page = """
        <html lang="en"><head><title>Test Article</title></head><body>
        <nav><a href="/">Home</a></nav>
        <article><h1>Test Article</h1><p>First paragraph of the story.</p>
        <div class="share-bar"><a href="#">Share on X</a></div>
        <img src="/img.png">
        <div class="related"><p>Related stuff to read</p></div>
        <p>Second paragraph.</p></article>
        <footer>Copyright footer</footer>
        </body></html>
        """;

    /// <summary>
    /// A loopback site with the page, its image and a chat endpoint that calls the first doubtful
    /// block noise.
    /// </summary>
    private static async Task<(WebApplication Site, string BaseUrl)> StartSiteAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port; the real address is read from site.Urls after
        // start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var site = builder.Build();
        site.MapGet("/article.html", () => Results.Content(Page, "text/html"));
        // These four bytes are expected back in the saved article as a base64 data URI in place of
        // the image link.
        site.MapGet("/img.png", () => Results.Bytes([0x89, 0x50, 0x4E, 0x47], "image/png"));
        // Ignores the request body and always answers that block 0 is noise, with the decisions as
        // a JSON string inside the message content.
        site.MapPost("/v1/chat/completions", () => Results.Json(new
        {
            choices = new[] { new { message = new { content = """{"decisions":[{"id":0,"noise":true}]}""" } } }
        }));
        await site.StartAsync();
        return (site, site.Urls.First());
    }

    private static IWebReaderService Service(Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactory<Program> app) =>
        app.Services.GetRequiredService<IWebReaderService>();

    [Fact]
    public async Task Save_CleansEmbedsImagesAndKeepsOneArticleAUrl()
    {
        AppDataCollection.NewUser();
        var (site, baseUrl) = await StartSiteAsync();
        await using var _ = site;
        var url = baseUrl + "/article.html";
        // Slices from "<nav>" up to but not including "</body>", so the extracted body still
        // carries the nav and footer for the cleaner to remove.
        var body = Page[Page.IndexOf("<nav>")..Page.IndexOf("</body>")];

        // Points the AI endpoint at the loopback site so the cleaner's chat call reaches the stub
        // above.
        using var withAi = TestApp.Create(new Dictionary<string, string?> { ["Ai:ApiKey"] = "k", ["Ai:Endpoint"] = baseUrl });
        var service = Service(withAi);
        await service.InitializeAsync();
        var article = await service.SaveArticleFromExtractedAsync(url, "Test Article", body, null, "site", null, "en", null);

        Assert.Contains("Second paragraph.", article.ContentHtml);
        Assert.DoesNotContain("Home", article.ContentHtml);
        Assert.DoesNotContain("Copyright footer", article.ContentHtml);
        Assert.DoesNotContain("Share on X", article.ContentHtml);
        Assert.DoesNotContain("Related stuff", article.ContentHtml);
        Assert.Contains("src=\"data:image/png;base64,iVBORw==\"", article.ContentHtml);

        // An empty API key turns AI off, so the doubtful related block stays. Saving the same URL
        // again returns the same id and adds no second article.
        using var withoutAi = TestApp.Create(new Dictionary<string, string?> { ["Ai:ApiKey"] = "" });
        var again = await Service(withoutAi).SaveArticleFromExtractedAsync(url, "Test Article", body, null, "site", null, "en", null);

        Assert.Contains("Related stuff", again.ContentHtml);
        Assert.Equal(article.Id, again.Id);
        Assert.Single(await Service(withoutAi).ListArticlesAsync());
    }

    [Fact]
    public async Task Collections_AreCreatedFilledRenamedAndDeleted()
    {
        AppDataCollection.NewUser();
        using var app = TestApp.Create();
        var service = Service(app);
        await service.InitializeAsync();
        // Port 1 URLs are never fetched; only the given HTML is used.
        var kept = await service.SaveArticleFromExtractedAsync("http://127.0.0.1:1/a", "A", "<p>a</p>", null, null, null, null, null);
        var deleted = await service.SaveArticleFromExtractedAsync("http://127.0.0.1:1/b", "B", "<p>b</p>", null, null, null, null, null);

        var col = await service.CreateCollectionAsync("Reading", "#ff0000");
        await service.AddToCollectionAsync(col.Id, kept.Id);
        await service.AddToCollectionAsync(col.Id, deleted.Id);
        await service.UpdateCollectionAsync(col.Id, "Later", "#ff0000");
        // Deleting an article also removes it from the collection, as the single remaining member
        // shows.
        await service.DeleteArticleAsync(deleted.Id);

        Assert.Equal("Later", Assert.Single(await service.ListCollectionsAsync()).Name);
        Assert.Equal(kept.Id, Assert.Single(await service.GetCollectionArticlesAsync(col.Id)).Id);
        Assert.Equal([col.Id], await service.GetArticleCollectionIdsAsync(kept.Id));

        await service.RemoveFromCollectionAsync(col.Id, kept.Id);
        Assert.Empty(await service.GetCollectionArticlesAsync(col.Id));
        await service.DeleteCollectionAsync(col.Id);
        Assert.Empty(await service.ListCollectionsAsync());
    }

    [Fact]
    public async Task BrowserPage_SavesTheTypedPage()
    {
        AppDataCollection.NewUser();
        var (site, baseUrl) = await StartSiteAsync();
        await using var _ = site;
        using var app = TestApp.Create(new Dictionary<string, string?> { ["Ai:ApiKey"] = "" });
        await using var context = new BunitContext();
        // Loose mode makes JS calls that have no setup return defaults instead of throwing.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        using var scope = app.Services.CreateScope();
        // Services the page needs come from a scope of the real app, so the page and the later
        // ListArticlesAsync share one store.
        context.Services.AddFallbackServiceProvider(scope.ServiceProvider);

        var page = context.Render<WebBrowser>();
        page.Find("input").Input(baseUrl + "/article.html");
        page.FindAll("button").First(b => b.TextContent.Contains("Save")).Click();

        // The save fetches the page over HTTP, so this polls for the success marker for up to 20
        // seconds.
        page.WaitForAssertion(() => Assert.Contains("browser-success", page.Markup), TimeSpan.FromSeconds(20));
        var saved = Assert.Single(await Service(app).ListArticlesAsync());
        Assert.Equal("Test Article", saved.Title);
        Assert.Equal("en", saved.Language);
        Assert.Contains("data:image/png", saved.ContentHtml);
        Assert.Contains("Test Article", page.Find(".recent-list").TextContent);
    }

    [Fact]
    public void Filter_RemovesBoilerplateAndSetsDoubtfulBlocksAside()
    {
        var result = new ArticleContentFilter().Filter("""
            <script>x()</script><style>p{}</style><aside>side</aside><div class="ad-slot">buy</div>
            <div style="display:none">hidden</div><div id="comments">talk</div>
            <p>Text</p><section class="newsletter">Sign up</section>
            <ul><li><a href="/1">one</a></li><li><a href="/2">two</a></li><li><a href="/3">three</a></li></ul>
            """);

        // The newsletter section is doubtful block 0 and the link list is block 1. Both are set
        // aside as placeholders, so their text is missing from CleanedHtml until resolved.
        Assert.Equal(2, result.UncertainElements.Count);
        Assert.DoesNotContain("x()", result.CleanedHtml);
        foreach (var gone in new[] { "p{}", "side", "buy", "hidden", "talk", "Sign up", "three" })
            Assert.DoesNotContain(gone, result.CleanedHtml);
        Assert.Contains("<p>Text</p>", result.CleanedHtml);

        // A true decision drops the block and false restores it, so index 0 goes and index 1
        // returns.
        var dropFirst = ArticleContentFilter.ResolveUncertainElements(result.CleanedHtml, result.UncertainElements, new Dictionary<int, bool> { [0] = true, [1] = false });
        Assert.DoesNotContain("Sign up", dropFirst);
        Assert.Contains("three", dropFirst);
        // With no decisions, every doubtful block is restored.
        var keepAll = ArticleContentFilter.ResolveUncertainElements(result.CleanedHtml, result.UncertainElements, new Dictionary<int, bool>());
        Assert.Contains("Sign up", keepAll);
        Assert.Contains("three", keepAll);
    }

    [Fact]
    public void SiteRules_ApplyToKnownSitesAndKeepPlaceholders()
    {
        var registry = new SiteProfileRegistry();
        // A loopback host has no profile, while the Wikipedia article URL has one.
        Assert.Null(registry.GetProfile("http://127.0.0.1/page"));
        var profile = registry.GetProfile("https://en.wikipedia.org/wiki/Book");
        Assert.NotNull(profile);

        var html = new SiteRuleEngine().Apply(
            """<h2>Title<span class="mw-editsection">[edit]</span></h2><!--cyverel-uncertain-0--><p>Text</p>""", profile);
        // The edit-section span is removed, while the uncertain-block placeholder comment passes
        // through untouched.
        Assert.Equal("<h2>Title</h2><!--cyverel-uncertain-0--><p>Text</p>", html);

        // The third SiteProfile argument lists selectors to unwrap: the matched element goes and
        // its children stay.
        var unwrapped = new SiteRuleEngine().Apply("<div class=\"w\"><p>Text</p></div>", new SiteProfile("x.org", [], [".w"]));
        Assert.Equal("<p>Text</p>", unwrapped);
    }

    [Fact]
    public async Task AiCleaner_ReturnsDecisionsOrAnEmptyMapOnFailure()
    {
        var elements = new[] { new UncertainElement("<div>a</div>", "<!--cyverel-uncertain-0-->", "hint") };
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Ai:ApiKey"] = "k", ["Ai:Endpoint"] = "http://127.0.0.1:1",
        }).Build();
        // The endpoint is never reached, because each HttpClient below sends through the Reply
        // handler.
        var profiles = new AiWorkflowProfileResolver(config, new AiWorkflowSettingsStore(config));
        AiContentCleaner Cleaner(HttpStatusCode status, string content) =>
            new(new HttpClient(new Reply(status, content)), profiles);

        var answer = """{"choices":[{"message":{"content":"{\"decisions\":[{\"id\":0,\"noise\":true}]}"}}]}""";
        Assert.True((await Cleaner(HttpStatusCode.OK, answer).ClassifyAsync(elements, "T", "x.org"))[0]);
        // A 500 status or a body that is not JSON yields an empty map, not an exception.
        Assert.Empty(await Cleaner(HttpStatusCode.InternalServerError, answer).ClassifyAsync(elements, "T", "x.org"));
        Assert.Empty(await Cleaner(HttpStatusCode.OK, "not json").ClassifyAsync(elements, "T", "x.org"));
    }

    /// <summary>
    /// Returns the fixed status and body for every request without touching the network.
    /// </summary>
    private sealed class Reply(HttpStatusCode status, string content) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(content) });
    }
}
