/*
 * Saves web pages as self-contained articles: missing titles get a heading, the HTML passes
 * through the content filter, any site-specific rules and resolution of uncertain elements, and
 * then images are downloaded and inlined as base64 data URIs before the store persists the
 * article. Most other members pass straight through to the store. Article saves, bookmark saves
 * and deletes raise ArticlesChanged after the store call completes; collection operations and
 * marking as read do not. The external image policy chosen at construction decides whether images
 * are fetched and which URI schemes qualify.
 */
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace CyveRel.Services.WebReader;

public sealed class WebReaderService : IWebReaderService
{
    private readonly IWebArticleStore _store;
    private readonly HttpClient _httpClient;
    private readonly Cleaning.ArticleContentFilter _contentFilter = new();
    private readonly Cleaning.SiteProfileRegistry _siteRegistry = new();
    private readonly Cleaning.SiteRuleEngine _siteRuleEngine = new();
    private readonly Cleaning.IAiContentCleaner? _aiCleaner;
    private readonly WebReaderExternalImagePolicy _externalImagePolicy;

    public WebReaderService(IWebArticleStore store, HttpClient httpClient, Cleaning.IAiContentCleaner? aiCleaner = null)
        : this(store, httpClient, new WebReaderRuntimeOptions(), aiCleaner)
    {
    }

    public WebReaderService(IWebArticleStore store, HttpClient httpClient, WebReaderRuntimeOptions options, Cleaning.IAiContentCleaner? aiCleaner = null)
    {
        _store = store;
        _httpClient = httpClient;
        // A null options object falls back to allowing both http and https images.
        _externalImagePolicy = options?.ExternalImagePolicy ?? WebReaderExternalImagePolicy.AllowHttpAndHttps;
        _aiCleaner = aiCleaner;
    }

    public Task InitializeAsync(CancellationToken ct = default) => _store.InitializeAsync(ct);

    /// <summary>
    /// 抽出済みコンテンツで記事を保存する。
    /// 記事がタイトルを持たない場合は自動的にタイトル見出しを補完する。
    /// 最後に &lt;img src&gt; を Base64 に変換してダウンロードリンクを不要にする。
    /// </summary>
    public async Task<WebArticle> SaveArticleFromExtractedAsync(
        string url,
        string title,
        string contentHtml,
        string? author,
        string? siteName,
        string? excerpt,
        string? language,
        string? publishedTime,
        CancellationToken ct = default)
    {
        // Only the first 500 characters are checked, so an h1 deeper in the body still gets a
        // title heading prepended.
        if (!ContentAlreadyHasTitle(contentHtml))
        {
            // Encoding keeps characters such as < or & in the title from being parsed as markup
            // inside the inserted heading.
            var encodedTitle = System.Net.WebUtility.HtmlEncode(title);
            contentHtml = $"<h1>{encodedTitle}</h1>" + contentHtml;
        }

        var filterResult = _contentFilter.Filter(contentHtml);
        var cleanedHtml = filterResult.CleanedHtml;

        // Site rules run on the filtered HTML before uncertain elements are resolved, so
        // ResolveUncertainElements receives the rule-applied HTML.
        var siteProfile = _siteRegistry.GetProfile(url);
        if (siteProfile is not null)
            cleanedHtml = _siteRuleEngine.Apply(cleanedHtml, siteProfile);

        // AI 判定が必要な曖昧要素がある場合
        if (_aiCleaner is not null && filterResult.UncertainElements.Count > 0)
        {
            var decisions = await _aiCleaner.ClassifyAsync(
                filterResult.UncertainElements,
                title,
                ExtractDomain(url),
                ct);

            cleanedHtml = Cleaning.ArticleContentFilter.ResolveUncertainElements(
                cleanedHtml, filterResult.UncertainElements, decisions);
        }
        else if (filterResult.UncertainElements.Count > 0)
        {
            // Without a classifier the uncertain elements are still resolved, with an empty
            // decision map, so they are handled on every save.
            cleanedHtml = Cleaning.ArticleContentFilter.ResolveUncertainElements(
                cleanedHtml, filterResult.UncertainElements,
                new Dictionary<int, bool>());
        }

        // Image embedding runs last, on the fully resolved HTML, so only images that survived
        // cleaning are downloaded.
        var embeddedHtml = await EmbedImagesAsBase64Async(cleanedHtml, url, ct);

        var existing = await _store.GetArticleByUrlAsync(url, ct);
        // Keeps the Id of an earlier article with the same URL; otherwise a fresh Guid in "N"
        // format, 32 hex digits without hyphens.
        var id = existing?.Id ?? Guid.NewGuid().ToString("N");

        var article = new WebArticle(
            Id: id,
            Url: url,
            Title: title,
            Author: author,
            SiteName: siteName,
            Excerpt: excerpt,
            Language: language,
            PublishedTime: publishedTime,
            SavedAt: DateTimeOffset.UtcNow,
            ContentHtml: embeddedHtml);

        await _store.SaveArticleAsync(article, ct);
        ArticlesChanged?.Invoke();
        return article;
    }

    public Task<WebArticle?> GetArticleAsync(string articleId, CancellationToken ct = default)
        => _store.GetArticleAsync(articleId, ct);

    public Task<IReadOnlyList<WebArticle>> ListArticlesAsync(CancellationToken ct = default)
        => _store.ListArticlesAsync(ct);

    public async Task DeleteArticleAsync(string articleId, CancellationToken ct = default)
    {
        await _store.DeleteArticleAsync(articleId, ct);
        ArticlesChanged?.Invoke();
    }

    public Task<bool> ArticleExistsByUrlAsync(string url, CancellationToken ct = default)
        => _store.ArticleExistsByUrlAsync(url, ct);

    public Task<WebArticle?> GetArticleByUrlAsync(string url, CancellationToken ct = default)
        => _store.GetArticleByUrlAsync(url, ct);

    public async Task DeleteArticleByUrlAsync(string url, CancellationToken ct = default)
    {
        var article = await _store.GetArticleByUrlAsync(url, ct);
        if (article is not null)
        {
            await _store.DeleteArticleAsync(article.Id, ct);
            ArticlesChanged?.Invoke();
        }
    }

    public Task MarkAsReadAsync(string articleId, CancellationToken ct = default)
        => _store.UpdateLastReadAtAsync(articleId, DateTimeOffset.UtcNow, ct);

    /// <summary>
    /// ブックマークを保存する。
    /// </summary>
    public async Task<WebArticle> SaveBookmarkAsync(
        string url,
        string title,
        string? siteName,
        CancellationToken ct = default)
    {
        // A bookmark always gets a new Id and empty content, with no lookup of an existing article
        // for the same URL.
        var article = new WebArticle(
            Id: Guid.NewGuid().ToString("N"),
            Url: url,
            Title: title,
            Author: null,
            SiteName: siteName,
            Excerpt: null,
            Language: null,
            PublishedTime: null,
            SavedAt: DateTimeOffset.UtcNow,
            ContentHtml: "");

        await _store.SaveArticleAsync(article, ct);
        ArticlesChanged?.Invoke();
        return article;
    }

    private static bool ContentAlreadyHasTitle(string html)
    {
        // 記事本文の先頭付近（最初の 500 文字）に h1 があればタイトル要素とみなす
        var head = html.Length > 500 ? html[..500] : html;
        // The match is case-insensitive, so "<H1 class=x>" counts; with a 2000-character body
        // whose h1 starts at index 600, this returns false.
        return head.Contains("<h1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// &lt;img src&gt; の画像を HTTP 取得して Base64 data: URI に置き換える。
    /// </summary>
    public async Task<string> EmbedImagesAsBase64Async(
        string html,
        string baseUrl,
        CancellationToken ct = default)
    {
        // Disabled returns the HTML untouched, without parsing or network access.
        if (_externalImagePolicy == WebReaderExternalImagePolicy.Disabled)
            return html;

        // Captures only quoted src values: in <img alt="x" src='a.png'> group 1 is a.png, while an
        // unquoted src is not matched.
        var pattern = new Regex(@"<img[^>]*\bsrc\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);
        var srcMatches = pattern.Matches(html);
        if (srcMatches.Count == 0)
            return html;

        var baseUri = new Uri(baseUrl);
        var srcToUri = new Dictionary<string, Uri>();

        foreach (Match m in srcMatches)
        {
            var src = m.Groups[1].Value;
            // data: sources are already embedded, and a src seen earlier is skipped, so each
            // distinct src is fetched at most once.
            if (src.StartsWith("data:") || srcToUri.ContainsKey(src))
                continue;
            try
            {
                var uri = new Uri(baseUri, src);
                if (IsExternalImageAllowed(uri))
                    srcToUri[src] = uri;
            }
            catch { }
        }

        if (srcToUri.Count == 0)
            return html;

        var replacements = new Dictionary<string, string>();

        // All downloads run concurrently, each with its own 15-second limit linked to the caller's
        // token; any failure, non-success status or empty body leaves that src unchanged.
        await Task.WhenAll(srcToUri.Select(async kvp =>
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(15));
                var response = await _httpClient.GetAsync(kvp.Value, cts.Token);
                if (!response.IsSuccessStatusCode) return;
                var bytes = await response.Content.ReadAsByteArrayAsync(cts.Token);
                if (bytes.Length == 0) return;
                // The response's Content-Type wins; the file extension is only a fallback when the
                // header is missing.
                var mime = response.Content.Headers.ContentType?.MediaType
                           ?? GuessMime(kvp.Value.AbsolutePath);
                var dataUri = $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
                // The lock is needed because the lambdas may finish concurrently and Dictionary is
                // not thread-safe for writes.
                lock (replacements) { replacements[kvp.Key] = dataUri; }
            }
            catch { }
        }));

        var result = html;
        // A plain string Replace swaps every occurrence of the original src text anywhere in the
        // HTML, not only inside the matched attribute.
        foreach (var (original, dataUri) in replacements)
            result = result.Replace(original, dataUri);

        return result;
    }

    /// <summary>
    /// Any policy value other than the two named schemes yields false, so unknown policies fetch
    /// nothing.
    /// </summary>
    private bool IsExternalImageAllowed(Uri uri)
        => _externalImagePolicy switch
        {
            WebReaderExternalImagePolicy.Disabled => false,
            WebReaderExternalImagePolicy.HttpsOnly => string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase),
            WebReaderExternalImagePolicy.AllowHttpAndHttps => uri.Scheme is "http" or "https",
            _ => false
        };

    private static string ExtractDomain(string url)
    {
        try { return new Uri(url).Host; }
        catch { return url; }
    }

    private static string GuessMime(string path)
    {
        // The extension is lowercased first, so /x/photo.PNG maps to image/png; no extension or an
        // unlisted one yields image/jpeg.
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".png"  => "image/png",
            ".gif"  => "image/gif",
            ".webp" => "image/webp",
            ".svg"  => "image/svg+xml",
            _       => "image/jpeg"
        };
    }
    // ── コレクション（フォルダ） ──────────────────────────

    public async Task<WebCollection> CreateCollectionAsync(
        string name, string? color, CancellationToken ct = default)
    {
        // Each collection gets a new Id and its creation time in UTC.
        var col = new WebCollection(Guid.NewGuid().ToString("N"), name, color, DateTimeOffset.UtcNow);
        await _store.SaveCollectionAsync(col, ct);
        return col;
    }

    public Task<IReadOnlyList<WebCollection>> ListCollectionsAsync(CancellationToken ct = default)
        => _store.ListCollectionsAsync(ct);

    public Task DeleteCollectionAsync(string collectionId, CancellationToken ct = default)
        => _store.DeleteCollectionAsync(collectionId, ct);

    public Task UpdateCollectionAsync(string collectionId, string name, string? color, CancellationToken ct = default)
        => _store.UpdateCollectionAsync(collectionId, name, color, ct);

    public Task AddToCollectionAsync(string collectionId, string articleId, CancellationToken ct = default)
        => _store.AddToCollectionAsync(collectionId, articleId, ct);

    public Task RemoveFromCollectionAsync(string collectionId, string articleId, CancellationToken ct = default)
        => _store.RemoveFromCollectionAsync(collectionId, articleId, ct);

    public Task<IReadOnlyList<WebArticle>> GetCollectionArticlesAsync(string collectionId, CancellationToken ct = default)
        => _store.GetCollectionArticlesAsync(collectionId, ct);

    public Task<IReadOnlyList<string>> GetArticleCollectionIdsAsync(string articleId, CancellationToken ct = default)
        => _store.GetArticleCollectionIdsAsync(articleId, ct);

    /// <summary>
    /// Invoked synchronously after the store call returns, so subscribers run inside the saving or
    /// deleting call before it completes.
    /// </summary>
    public event Action? ArticlesChanged;
}
