/*
 * Shows the saved web articles as a searchable card list and lets the user open, reload and delete
 * them. On initialization it subscribes to the service's ArticlesChanged event, prepares the
 * service and loads the list; every later change refetches the whole list, and Dispose removes the
 * subscription. Markup is built by hand with RenderTreeBuilder, and every element carries the
 * scoped-CSS attribute so the page's styles apply. An article with empty HTML content is treated
 * as a bookmark: it opens its URL in the embedded browser or a new window. Other articles open
 * through the web reader navigation service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NextUI.Blazor.Components;
using NextUI.Core;
using CyveRel.Services;
using CyveRel.Services.WebReader;
using Microsoft.JSInterop;
using System.Text.RegularExpressions;

namespace CyveRel.Components.Pages;

/// <summary>
/// Web記事一覧画面を表示する。検索・更新・削除と記事ページへの遷移を提供する。
/// </summary>
[Route("/web-reader/all")]
public class WebReaderAll : ComponentBase, IDisposable
{
    [Inject] private ILocaleState Locale { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private WebReaderNavigationService WebReaderNav { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IWebBrowserHost BrowserHost { get; set; } = default!;
    [Inject] private IWebReaderService WebReaderService { get; set; } = default!;

    /// <summary>
    /// Stays true only until the first list arrives in OnInitializedAsync. Later reloads keep the
    /// old list on screen instead of showing the spinner again.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Starts empty so that FilteredArticles and the count in the header work before loading
    /// finishes.
    /// </summary>
    private IReadOnlyList<WebArticle> _articles = Array.Empty<WebArticle>();
    /// <summary>
    /// Set by the search box's ValueChanged callback. The callback triggers a re-render, which
    /// applies FilteredArticles again.
    /// </summary>
    private string _searchText = "";

    /// <summary>
    /// スコープ付き CSS を適用するための属性名。
    /// </summary>
    private const string ScopeId = "b-9rri5ko2xr";

    /// <summary>
    /// HTML 内の <c>&lt;img&gt;</c> タグから <c>src</c> 属性を抽出する正規表現（大文字小文字を無視し、ダブル／シングル引用符に対応する）。
    /// </summary>
    private static readonly Regex ImgSrcRegex = new(
        "<img[^>]+src=[\"']([^\"']+)[\"']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// 検索文字列でフィルタした記事一覧を返す。空文字ならすべて返す。
    /// </summary>
    private IReadOnlyList<WebArticle> FilteredArticles
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_searchText))
                return _articles;

            // Matches when the search text occurs, ignoring case, in the title, the site name (a
            // null site name never matches) or the URL. For example, "news" matches an article
            // whose URL contains "News". A new list is built on each access, and the header and
            // the body each read it once per render.
            return _articles.Where(a =>
                a.Title.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                || (a.SiteName?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false)
                || a.Url.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
            ).ToList();
        }
    }

    /// <summary>
    /// ページタイトル、見出し、更新ボタン、検索欄と記事カードの一覧を描画する。
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", T("Nav.WebReaderAll"));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "web-reader-page");
        // An attribute with no value. Raw markup strings added below cannot receive attributes
        // this way, so they carry the same id written into the markup itself.
        builder.AddAttribute(4, ScopeId);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "booklist-header");
        builder.AddAttribute(7, ScopeId);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "booklist-header-row");
        builder.AddAttribute(10, ScopeId);

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "booklist-title-group");
        builder.AddAttribute(13, ScopeId);
        builder.OpenElement(14, "h1");
        builder.AddAttribute(15, ScopeId);
        builder.AddContent(16, T("Nav.WebReaderAll"));
        builder.CloseElement();
        builder.OpenElement(17, "p");
        builder.AddAttribute(18, ScopeId);
        builder.AddContent(19, T("Common.Total"));
        builder.AddContent(20, " ");
        // Shows the number of articles left after the search filter, not the number stored.
        builder.AddContent(21, FilteredArticles.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "booklist-controls");
        builder.AddAttribute(24, ScopeId);
        builder.OpenComponent<SxButton>(25);
        builder.AddComponentParameter(26, "Appearance", ButtonAppearance.Subtle);
        // ReloadAsync only refetches the list. The EventCallback re-renders the page once the task
        // completes.
        builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(29, "<i class=\"fa-solid fa-arrows-rotate\" b-9rri5ko2xr></i>")));
        builder.CloseComponent();
        builder.OpenComponent<SxSearch>(30);
        builder.AddComponentParameter(31, "Placeholder", T("Common.SearchPlaceholder"));
        builder.AddComponentParameter(32, "Value", _searchText);
        builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _searchText = value));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "booklist-body");
        builder.AddAttribute(36, ScopeId);
        // The empty-state card depends on the unfiltered list. A search with no hits therefore
        // shows a count of 0 and an empty body, not the no-articles message.
        if (_loading)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "loading-stage");
            builder.AddAttribute(39, ScopeId);
            builder.AddMarkupContent(40, "<div class=\"loading-spinner\" b-9rri5ko2xr></div>");
            builder.OpenElement(41, "p");
            builder.AddAttribute(42, "class", "loading-text");
            builder.AddAttribute(43, ScopeId);
            builder.AddContent(44, T("Common.Loading"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_articles.Count == 0)
        {
            builder.OpenComponent<SxCard>(45);
            builder.AddAttribute(46, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(47, "p");
                card.AddAttribute(48, ScopeId);
                card.AddContent(49, T("WebReader.NoArticles"));
                card.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            foreach (var article in FilteredArticles)
            {
                var isBookmark = IsBookmark(article);
                // The cover image is looked up only for articles that have HTML content. Bookmarks
                // always show the star icon.
                var coverUrl = isBookmark ? null : GetFirstImageUrl(article.ContentHtml);
                builder.OpenComponent<SxCard>(50);
                // Each card's fragment captures its own article, bookmark flag and cover, so the
                // handlers act on that article. All cards share the same sequence numbers and no
                // key, so the diff matches them by position.
                builder.AddAttribute(51, "ChildContent", (RenderFragment)(card => BuildArticleItem(card, article, isBookmark, coverUrl)));
                builder.CloseComponent();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// 記事カードの中身（表紙、タイトル、サイト名、抜粋、保存日時、操作メニュー）を描画する。
    /// </summary>
    private void BuildArticleItem(RenderTreeBuilder builder, WebArticle article, bool isBookmark, string? coverUrl)
    {
        // Sequence numbers start again at 0 because this builder writes into the card's separate
        // child-content fragment.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "web-article-list-item");
        builder.AddAttribute(2, ScopeId);

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "article-cover");
        // The cover and the title button both open the article in the same way.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArticle(article)));
        builder.AddAttribute(6, ScopeId);
        if (isBookmark)
        {
            builder.AddMarkupContent(7, "<i class=\"fa-solid fa-star article-cover-icon bookmark-icon\" b-9rri5ko2xr></i>");
        }
        else if (coverUrl != null)
        {
            builder.OpenElement(8, "img");
            builder.AddAttribute(9, "src", coverUrl);
            // A name-only attribute, which renders an empty alt text.
            builder.AddAttribute(10, "alt");
            builder.AddAttribute(11, "class", "article-cover-img");
            builder.AddAttribute(12, "loading", "lazy");
            builder.AddAttribute(13, ScopeId);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(14, "<i class=\"fa-solid fa-book-open article-cover-icon article-icon\" b-9rri5ko2xr></i>");
        }
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "web-article-meta");
        builder.AddAttribute(17, ScopeId);
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "ebook-title-link");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArticle(article)));
        builder.AddAttribute(21, ScopeId);
        builder.AddContent(22, article.Title);
        builder.CloseElement();
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "web-article-site");
        builder.AddAttribute(25, ScopeId);
        // Without a site name, the host part of the stored URL is shown instead.
        builder.AddContent(26, article.SiteName ?? new Uri(article.Url).Host);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(article.Excerpt))
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "web-article-excerpt");
            builder.AddAttribute(29, ScopeId);
            // The excerpt is cut to 120 characters, with "..." added when it was longer.
            builder.AddContent(30, Truncate(article.Excerpt, 120));
            builder.CloseElement();
        }
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "web-article-date");
        builder.AddAttribute(33, ScopeId);
        // Uses the "g" pattern, the current culture's short date plus short time.
        builder.AddContent(34, article.SavedAt.ToLocalTime().ToString("g"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "list-item-actions");
        builder.AddAttribute(37, ScopeId);
        builder.OpenComponent<SxMenuButton>(38);
        builder.AddComponentParameter(39, "TriggerIcon", "ellipsis-vertical");
        builder.AddComponentParameter(40, "TriggerAppearance", ButtonAppearance.Subtle);
        builder.AddAttribute(41, "ChildContent", (RenderFragment)(menu => BuildArticleMenu(menu, article, isBookmark)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// 記事の操作メニュー（開く、元サイトを開く、削除）を描画する。
    /// </summary>
    private void BuildArticleMenu(RenderTreeBuilder builder, WebArticle article, bool isBookmark)
    {
        builder.OpenComponent<SxMenuItem>(0);
        builder.AddComponentParameter(1, "Text", T("Common.Open"));
        // A bookmark's Open action goes straight to the site, so it gets the globe icon.
        builder.AddComponentParameter(2, "Icon", isBookmark ? "globe" : "book-open");
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, () => OpenArticle(article)));
        builder.CloseComponent();

        // The separate website entry appears only for articles with content. For a bookmark, Open
        // already goes to the site.
        if (!isBookmark)
        {
            builder.OpenComponent<SxMenuItem>(4);
            builder.AddComponentParameter(5, "Text", T("Common.OpenWebsite"));
            builder.AddComponentParameter(6, "Icon", "globe");
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create(this, () => OpenWebsite(article.Url)));
            builder.CloseComponent();
        }

        builder.OpenComponent<SxMenuItem>(8);
        builder.AddComponentParameter(9, "Text", T("Common.Delete"));
        builder.AddComponentParameter(10, "Icon", "trash");
        // Deletion removes the article by Id and then refetches the whole list.
        builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create(this, () => DeleteArticleAsync(article.Id)));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // The subscription is made before loading, so a change raised while loading still triggers
        // a reload. Dispose removes it again.
        WebReaderService.ArticlesChanged += OnArticlesChanged;
        // The service is prepared before the first list request.
        await WebReaderService.InitializeAsync();
        _articles = await WebReaderService.ListArticlesAsync();
        _loading = false;
    }

    /// <summary>
    /// 記事が変更されたとき、一覧を再取得して再描画する。
    /// </summary>
    private async void OnArticlesChanged()
    {
        // The event is not a Blazor UI event and may be raised off the renderer's thread.
        // InvokeAsync moves the reload onto the renderer's context, and StateHasChanged is
        // required because nothing else schedules a render here.
        await InvokeAsync(async () =>
        {
            await ReloadAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// 記事一覧を再取得して反映する。
    /// </summary>
    private async Task ReloadAsync()
    {
        // Replaces the list without rendering. Callers either rely on an EventCallback to
        // re-render or call StateHasChanged themselves.
        _articles = await WebReaderService.ListArticlesAsync();
    }

    /// <summary>
    /// イベント購読を解除する。
    /// </summary>
    public void Dispose() => WebReaderService.ArticlesChanged -= OnArticlesChanged;

    /// <summary>
    /// HTML 本文が空の「記事」はブックマーク扱いとする。
    /// </summary>
    private static bool IsBookmark(WebArticle article) => string.IsNullOrEmpty(article.ContentHtml);

    /// <summary>
    /// 記事に保存された HTML 本文から最初の <c>&lt;img&gt;</c> の <c>src</c> を抽出して返す。
    /// 見つからなければ null を返す。
    /// </summary>
    private static string? GetFirstImageUrl(string? html)
    {
        // Returns null for null, empty or whitespace HTML.
        if (string.IsNullOrWhiteSpace(html)) return null;
        var match = ImgSrcRegex.Match(html);
        // Group 1 holds the quoted value. For example, <IMG class="x" src='a.png'> yields a.png.
        // Relative paths are returned unchanged.
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// 記事を開く。ブックマークは状態に応じて外部ブラウザか埋め込みブラウザ、文章記事は記事ページで開く。
    /// </summary>
    private async Task OpenArticle(WebArticle article)
    {
        if (IsBookmark(article))
        {
            // Prefers the in-app browser whenever the host reports that it is available.
            if (BrowserHost.IsAvailable)
            {
                BrowserHost.ShowBrowser(article.Url);
            }
            else
            {
                // Otherwise calls the browser's open function through JS interop with "_blank",
                // which opens the URL in a new window or tab.
                await JS.InvokeVoidAsync("open", article.Url, "_blank");
            }
        }
        else
        {
            // Articles with content open in the reader through the navigation service, identified
            // by their Id.
            await WebReaderNav.OpenArticleAsync(article.Id);
        }
    }

    /// <summary>
    /// 記事の元ページを、埋め込みブラウザが使える状態ならアプリ内で、なければ端末の標準ブラウザで開く。
    /// </summary>
    private async Task OpenWebsite(string url)
    {
        // Uses the same fallback order as opening a bookmark: the embedded browser first, then a
        // new browser window.
        if (BrowserHost.IsAvailable)
        {
            BrowserHost.ShowBrowser(url);
        }
        else
        {
            await JS.InvokeVoidAsync("open", url, "_blank");
        }
    }

    /// <summary>
    /// 記事を削除し、一覧を再取得する。
    /// </summary>
    private async Task DeleteArticleAsync(string articleId)
    {
        await WebReaderService.DeleteArticleAsync(articleId);
        // The list is refetched from the service instead of being edited locally, so it shows
        // exactly what the store holds after the delete.
        _articles = await WebReaderService.ListArticlesAsync();
    }

    /// <summary>
    /// 文字列を指定長で切り詰め、超過分を "..." に置き換える。
    /// </summary>
    private static string Truncate(string text, int maxLength)
        => text.Length > maxLength ? text[..maxLength] + "..." : text;

    /// <summary>
    /// 現在のロケールで指定キーのUI文字列を翻訳して返す。
    /// </summary>
    private string T(string key) => AppTranslations.Get(Locale.CultureName, key);
}
