/*
 * A Blazor page, built by hand in BuildRenderTree rather than from markup, lets the user enter a
 * URL and either save that page as an offline article or open it in a browser. On start it asks
 * WebReaderService for articles and keeps the five newest that have content. Saving normalises the
 * URL, may refuse plain http, downloads the page, pulls title, body, excerpt and language out with
 * regular expressions and hands them to WebReaderService. Opening prefers the host browser and
 * otherwise falls back to a new tab through JavaScript. The fields _url, _saving, _error and
 * _savedArticle decide what each render shows.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NextUI.Blazor.Components;
using NextUI.Core;
using CyveRel.Services;
using CyveRel.Services.WebReader;

namespace CyveRel.Components.Pages;

[Route("/web-reader/browser")]
public class WebBrowser : ComponentBase
{
    [Inject] private ILocaleState Locale { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private WebReaderRuntimeOptions WebReaderOptions { get; set; } = default!;
    [Inject] private IWebBrowserHost BrowserHost { get; set; } = default!;
    [Inject] private IWebReaderService WebReaderService { get; set; } = default!;

    private string _url = "";
    private bool _saving;
    private string? _error;
    private List<WebArticle> _recentArticles = new();
    private WebArticle? _savedArticle;

    /// <summary>
    /// A new dictionary and callback are built on every read, so each render passes a fresh set to
    /// SxInput; its onkeydown entry is how Enter in the input triggers a save.
    /// </summary>
    private Dictionary<string, object> _urlInputAttrs => new()
    {
        ["onkeydown"] = EventCallback.Factory.Create<KeyboardEventArgs>(this, OnUrlKeyDown),
    };

    /// <summary>
    /// Sequence numbers are fixed constants tied to source position so the diff can match frames
    /// between renders; a new element needs its own unused literal, never a computed value.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", T("WebBrowser.Title"));
        builder.CloseComponent();

        // This outer wrapper and the body div opened below are both closed at the very end of the
        // method, after the optional sections.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "web-browser-page");

        // Header
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "booklist-header");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "booklist-header-row");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "booklist-title-group");
        builder.OpenElement(10, "h1");
        builder.AddContent(11, T("WebBrowser.Title"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Body
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "booklist-body");

        builder.OpenElement(14, "p");
        builder.AddAttribute(15, "class", "browser-description");
        builder.AddContent(16, T("WebBrowser.Description"));
        builder.CloseElement();

        // URL input row
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "url-input-row");

        builder.OpenComponent<SxInput>(19);
        builder.AddComponentParameter(20, "Immediate", true);
        builder.AddComponentParameter(21, "Placeholder", "https://example.com/article");
        builder.AddComponentParameter(22, "IconStart", "link");
        builder.AddComponentParameter(23, "Style", "flex:1");
        builder.AddComponentParameter(24, "AdditionalAttributes", _urlInputAttrs);
        builder.AddComponentParameter(25, "Value", _url);
        // With Immediate set, this fires on each keystroke, so _url and the save button's Disabled
        // state stay current while typing.
        builder.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _url = value));
        builder.AddComponentParameter(27, "IconEndContent", (RenderFragment)(inner =>
        {
            // The clear button exists only while there is text to clear.
            if (!string.IsNullOrEmpty(_url))
            {
                inner.OpenElement(28, "button");
                inner.AddAttribute(29, "class", "url-clear-btn");
                inner.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearUrl));
                // Stopping propagation keeps the clear click from also reaching the input's own
                // click handling.
                inner.AddEventStopPropagationAttribute(31, "onclick", true);
                inner.AddMarkupContent(32, "<i class=\"fa-solid fa-xmark\"></i>");
                inner.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(33);
        builder.AddComponentParameter(34, "Appearance", ButtonAppearance.Primary);
        builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveArticleAsync));
        // Disabled while a save runs or when the URL is blank or whitespace, which matches the
        // guard at the top of SaveArticleAsync.
        builder.AddComponentParameter(36, "Disabled", _saving || string.IsNullOrWhiteSpace(_url));
        builder.AddComponentParameter(37, "ChildContent", (RenderFragment)(inner =>
        {
            if (_saving)
            {
                inner.OpenComponent<SxProgressRing>(38);
                inner.AddComponentParameter(39, "Size", ControlSize.Small);
                inner.CloseComponent();
                inner.OpenElement(40, "span");
                inner.AddContent(41, T("WebBrowser.Saving"));
                inner.CloseElement();
            }
            else
            {
                inner.OpenElement(42, "span");
                inner.AddContent(43, T("WebBrowser.SaveOffline"));
                inner.CloseElement();
            }
        }));
        builder.CloseComponent();

        // Left enabled with an empty URL, because OpenBrowserAsync can still show an empty host
        // browser.
        builder.OpenComponent<SxButton>(44);
        builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBrowserAsync));
        builder.AddComponentParameter(46, "ChildContent", (RenderFragment)(inner =>
        {
            inner.AddMarkupContent(47, "<i class=\"fa-solid fa-compass\"></i>");
            inner.OpenElement(48, "span");
            inner.AddContent(49, T("WebBrowser.OpenBrowser"));
            inner.CloseElement();
        }));
        builder.CloseComponent();

        builder.CloseElement();

        // Error message
        if (_error != null)
        {
            // Shown after a failed fetch or a blocked http URL; a new save attempt clears it
            // first.
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "browser-error");
            builder.OpenElement(52, "p");
            builder.AddContent(53, _error);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Saved article
        if (_savedArticle != null)
        {
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "browser-success");
            builder.OpenElement(56, "p");
            builder.AddContent(57, T("WebBrowser.SavedSuccess"));
            builder.AddContent(58, ": ");
            builder.OpenElement(59, "strong");
            builder.AddContent(60, _savedArticle.Title);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<SxButton>(61);
            // The lambda reads the _savedArticle field when clicked, not when rendered, so it
            // opens whatever article is stored at that moment.
            builder.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo($"/read/web/{_savedArticle.Id}")));
            builder.AddComponentParameter(63, "ChildContent", (RenderFragment)(inner =>
            {
                inner.AddContent(64, T("Common.Open"));
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Recently saved articles
        if (_recentArticles.Count > 0)
        {
            builder.OpenElement(65, "h2");
            builder.AddAttribute(66, "class", "section-title");
            builder.AddContent(67, T("WebReader.RecentlySaved"));
            builder.CloseElement();

            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "recent-list");

            // Each foreach iteration has its own article variable, so every card's click lambdas
            // open the right article.
            foreach (var article in _recentArticles)
            {
                builder.OpenComponent<SxCard>(70);
                builder.AddComponentParameter(71, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenElement(72, "div");
                    card.AddAttribute(73, "class", "web-article-list-item");

                    card.OpenElement(74, "div");
                    card.AddAttribute(75, "class", "web-article-meta");

                    card.OpenElement(76, "button");
                    card.AddAttribute(77, "class", "ebook-title-link");
                    card.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArticle(article)));
                    card.AddContent(79, article.Title);
                    card.CloseElement();

                    card.OpenElement(80, "div");
                    card.AddAttribute(81, "class", "web-article-site");
                    // Falls back to the host of the URL; GetDomain returns the raw string if it
                    // cannot be parsed.
                    card.AddContent(82, article.SiteName ?? GetDomain(article.Url));
                    card.CloseElement();

                    card.OpenElement(83, "div");
                    card.AddAttribute(84, "class", "web-article-date");
                    // "g" is the short date and short time pattern of the current culture, shown
                    // in local time.
                    card.AddContent(85, article.SavedAt.ToLocalTime().ToString("g"));
                    card.CloseElement();

                    card.CloseElement();

                    card.OpenElement(86, "div");
                    card.AddAttribute(87, "class", "list-item-actions");
                    card.OpenComponent<SxButton>(88);
                    card.AddComponentParameter(89, "Appearance", ButtonAppearance.Transparent);
                    card.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenWebsite(article.Url)));
                    card.AddComponentParameter(91, "Title", T("Common.OpenWebsite"));
                    card.AddComponentParameter(92, "ChildContent", (RenderFragment)(icon =>
                    {
                        icon.AddMarkupContent(93, "<i class=\"fa-solid fa-globe\"></i>");
                    }));
                    card.CloseComponent();
                    card.CloseElement();

                    card.CloseElement();
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The service is initialised before it is listed; the list is filtered to articles with
    /// non-empty ContentHtml, newest first, at most five.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await WebReaderService.InitializeAsync();
        var articles = await WebReaderService.ListArticlesAsync();
        _recentArticles = articles
            .Where(a => !string.IsNullOrEmpty(a.ContentHtml))
            .OrderByDescending(a => a.SavedAt)
            .Take(5)
            .ToList();
    }

    private void ClearUrl()
    {
        _url = "";
    }

    private async Task OpenBrowserAsync()
    {
        // The trimmed copy is what gets prefixed and opened; _url itself stays unchanged.
        var url = _url?.Trim();

        if (BrowserHost.IsAvailable)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                {
                    url = "https://" + url;
                }
                // Passing null opens the host browser with nothing loaded, for manual navigation.
                BrowserHost.ShowBrowser(url);
            }
            else
            {
                // Open empty browser window for manual navigation
                BrowserHost.ShowBrowser(null);
            }
        }
        else if (!string.IsNullOrWhiteSpace(url))
        {
            // No host browser: open URL in a new tab
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                url = "https://" + url;
            }

            // "open" resolves to window.open, and "_blank" asks for a new tab or window.
            await JS.InvokeVoidAsync("open", url, "_blank");
        }
    }

    private void OpenArticle(WebArticle article)
    {
        Navigation.NavigateTo($"/read/web/{article.Id}");
    }

    /// <summary>
    /// The stored article URL is used as is, with no scheme added.
    /// </summary>
    private async Task OpenWebsite(string url)
    {
        if (BrowserHost.IsAvailable)
        {
            BrowserHost.ShowBrowser(url);
        }
        else
        {
            await JS.InvokeVoidAsync("open", url, "_blank");
        }
    }

    private async Task OnUrlKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await SaveArticleAsync();
        }
    }

    private async Task SaveArticleAsync()
    {
        // Needed because the Enter key path reaches here without the button's Disabled check.
        if (string.IsNullOrWhiteSpace(_url)) return;

        _saving = true;
        _error = null;
        _savedArticle = null;
        // Requests a render so the spinner shows and old messages disappear while the download is
        // awaited.
        StateHasChanged();

        try
        {
            var url = _url.Trim();
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                url = "https://" + url;
            }

            // Only an explicit http URL can be blocked here, since scheme-less input already
            // became https. If the URL does not parse, the check is skipped and the later new Uri
            // throws into the catch below.
            if (!WebReaderOptions.AllowHttpArticleDownloads
                && Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                && string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                _error = T("WebBrowser.HttpBlocked");
                // Returning inside try still runs finally, so _saving is reset.
                return;
            }

            // Fetch the URL
            using var httpClient = new HttpClient();
            // Sets a browser-like User-Agent string on this client for the download.
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/537.36");

            // GetStringAsync throws on a non-success HTTP status or a network failure; both end in
            // the catch, which shows the exception message.
            var html = await httpClient.GetStringAsync(url);
            var (title, content, excerpt, lang) = SimpleExtract(html, url);

            // Save using WebReaderService
            var article = await WebReaderService.SaveArticleFromExtractedAsync(
                url, title, content, null, new Uri(url).Host, excerpt, lang, null);

            // _url is cleared only after a successful save, so a failed URL stays in the box for
            // another try.
            _savedArticle = article;
            _url = "";

            // Refresh recent list
            var articles = await WebReaderService.ListArticlesAsync();
            // Same filter and ordering as OnInitializedAsync, so the new article appears at the
            // top if it has content.
            _recentArticles = articles
                .Where(a => !string.IsNullOrEmpty(a.ContentHtml))
                .OrderByDescending(a => a.SavedAt)
                .Take(5)
                .ToList();
        }
        catch (Exception ex)
        {
            // The localised prefix is joined with the raw exception message, for example
            // "<FetchError text>: Response status code does not indicate success: 404 (Not
            // Found).".
            _error = $"{T("WebBrowser.FetchError")}: {ex.Message}";
        }
        finally
        {
            // The spinner and disabled state end on every path; the EventCallback renders again
            // once the handler finishes.
            _saving = false;
        }
    }

    /// <summary>
    /// Returns title, content HTML, excerpt and language, in that order; the last two may be null.
    /// </summary>
    private static (string, string, string?, string?) SimpleExtract(string html, string url)
    {
        // Singleline lets the lazy group span line breaks, and only the first title element is
        // used.
        var titleMatch = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var title = titleMatch.Success ? System.Net.WebUtility.HtmlDecode(titleMatch.Groups[1].Value.Trim()) : new Uri(url).Host;

        // The language is read only from a quoted lang attribute on the html tag, otherwise null.
        var langMatch = Regex.Match(html, @"<html[^>]*\blang\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);
        var lang = langMatch.Success ? langMatch.Groups[1].Value.Trim() : null;

        // The lazy match stops at the first closing article or main tag, so
        // "<main><article>x</article></main>" yields "<article>x".
        var articleMatch = Regex.Match(html, @"<(?:article|main)[^>]*>(.*?)</(?:article|main)>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Content stays raw HTML; only the excerpt below has its tags stripped.
        var content = articleMatch.Success ? articleMatch.Groups[1].Value : GetBodyContent(html);

        // Extract excerpt (first paragraph)
        var excerptMatch = Regex.Match(content, @"<p[^>]*>(.*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Entities are decoded before tags are stripped, so escaped markup such as &lt;b&gt; is
        // removed as well.
        string? excerpt = excerptMatch.Success
            ? Regex.Replace(System.Net.WebUtility.HtmlDecode(excerptMatch.Groups[1].Value), @"<[^>]+>", "").Trim()
            : null;

        // A 250-character excerpt becomes its first 200 characters plus "...", 203 in all.
        if (excerpt?.Length > 200)
            excerpt = excerpt[..200] + "...";

        return (title, content, excerpt, lang);
    }

    private static string GetBodyContent(string html)
    {
        // With no body element the whole document is returned, so content is never empty unless
        // the download was empty.
        var match = Regex.Match(html, @"<body[^>]*>(.*?)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return match.Success ? match.Groups[1].Value : html;
    }

    private static string GetDomain(string url)
    {
        // Relative or malformed URLs make the Uri constructor throw, and the input string is then
        // shown unchanged.
        try { return new Uri(url).Host; }
        catch { return url; }
    }

    // -- Localization helpers ----------------------------------------------

    private string T(string key)
        => AppTranslations.Get(Locale.CultureName, key);
}
