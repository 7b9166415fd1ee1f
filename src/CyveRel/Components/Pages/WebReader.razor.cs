/*
 * Renders the web reader landing page as a Blazor component whose markup is built directly with
 * RenderTreeBuilder. The page shows a "recently read" list, a "recently saved" list, links to each
 * collection, and two dialogs: one creates a collection and one assigns an article to collections.
 * OnInitializedAsync subscribes to the service's ArticlesChanged event and then loads articles and
 * collections; the event handler reloads both lists and re-renders, and Dispose removes the
 * subscription. OpenCollectionPicker fills _pickerArticleId and _pickerCollectionIds, which the
 * picker's checkboxes and ToggleCollectionAsync then read, so the picker must be opened before any
 * toggle acts. Opening a bookmark or a website goes to the embedded browser host when it is
 * available, otherwise to a new window through JS interop.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NextUI.Blazor.Components;
using NextUI.Core;
using CyveRel.Services;
using CyveRel.Services.WebReader;

namespace CyveRel.Components.Pages;

[Route("/web-reader")]
public class WebReader : ComponentBase, IDisposable
{
    /// <summary>
    /// Attribute name added with no value to most rendered elements, and interpolated into raw
    /// markup strings, so that CSS rules keyed to this attribute apply to them.
    /// </summary>
    private const string Scope = "b-3fsbrj1ysy";

    [Inject] private ILocaleState Locale { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private WebReaderNavigationService WebReaderNav { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IWebBrowserHost BrowserHost { get; set; } = null!;
    [Inject] private IWebReaderService WebReaderService { get; set; } = null!;

    /// <summary>
    /// Starts true so that the first render, which happens before OnInitializedAsync finishes,
    /// shows the spinner; it is cleared only after both lists have loaded.
    /// </summary>
    private bool _loading = true;
    private IReadOnlyList<WebArticle> _articles = Array.Empty<WebArticle>();
    private IReadOnlyList<WebCollection> _collections = Array.Empty<WebCollection>();
    private bool _showCreateCollection;
    private string _newCollectionName = "";
    /// <summary>
    /// Passed to CreateCollectionAsync unless the colour input changes it; it is not reset after a
    /// create, so the last picked colour is kept for the next collection.
    /// </summary>
    private string _newCollectionColor = "#4f46e5";
    private bool _showCollectionPicker;
    /// <summary>
    /// Article whose memberships the picker dialog is editing; null until OpenCollectionPicker
    /// runs, and ToggleCollectionAsync does nothing while it is null.
    /// </summary>
    private string? _pickerArticleId;
    private HashSet<string> _pickerCollectionIds = new();

    /// <summary>
    /// Captures the src of the first img tag, in single or double quotes; for example, &lt;img
    /// class="x" src='a.png'&gt; yields a.png. An unquoted src does not match, so the article falls
    /// back to the book icon.
    /// </summary>
    private static readonly Regex ImgSrcRegex = new(
        @"<img[^>]+src=[""']([^""']+)[""']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Recomputed on every access: the render reads Count and then enumerates, so the query runs
    /// twice per render. Articles that have never been read are left out, and the five newest
    /// LastReadAt values win.
    /// </summary>
    private IReadOnlyList<WebArticle> RecentlyRead => _articles
        .Where(a => a.LastReadAt is not null)
        .OrderByDescending(a => a.LastReadAt!.Value)
        .Take(5)
        .ToList();

    /// <summary>
    /// Unlike RecentlyRead, this includes every article, so one article can appear in both
    /// sections.
    /// </summary>
    private IReadOnlyList<WebArticle> RecentlySaved => _articles
        .OrderByDescending(a => a.SavedAt)
        .Take(5)
        .ToList();

    /// <summary>
    /// Sequence numbers are fixed literals tied to positions in this method, which lets Blazor's
    /// diff match elements between renders; loops reuse one number for each of their iterations.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", T("WebReader.Title"));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "web-reader-page");
        builder.AddAttribute(5, Scope);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "booklist-header");
        builder.AddAttribute(8, Scope);
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "booklist-header-row");
        builder.AddAttribute(11, Scope);
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "booklist-title-group");
        builder.AddAttribute(14, Scope);
        builder.OpenElement(15, "h1");
        builder.AddAttribute(16, Scope);
        builder.AddContent(17, T("WebReader.Title"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "booklist-controls");
        builder.AddAttribute(21, Scope);
        builder.OpenComponent<SxButton>(22);
        builder.AddComponentParameter(23, "Appearance", ButtonAppearance.Subtle);
        // The method-group callback makes the component re-render after OpenBrowser returns.
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBrowser));
        builder.AddComponentParameter(25, "Title", T("WebBrowser.OpenBrowser"));
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(27, $"<i class=\"fa-solid fa-compass\" {Scope}></i>")));
        builder.CloseComponent();
        builder.AddMarkupContent(28, "\n");
        builder.OpenComponent<SxMenuButton>(29);
        builder.AddComponentParameter(30, "TriggerIcon", "ellipsis-vertical");
        builder.AddComponentParameter(31, "TriggerAppearance", ButtonAppearance.Subtle);
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<SxMenuItem>(33);
            menu.AddComponentParameter(34, "Text", T("Common.NewCollection"));
            menu.AddComponentParameter(35, "Icon", "plus");
            menu.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create(this, OpenCreateCollectionDialog));
            menu.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n\n");

        // Links to the "all" page and to each collection.
        builder.OpenElement(272, "div");
        builder.AddAttribute(273, "class", "web-collection-links");
        builder.AddMarkupContent(274, $"<a href=\"/web-reader/all\">{System.Net.WebUtility.HtmlEncode(T("WebReader.ViewAll"))}</a>");
        // Raw markup is used here, so the name and colour are HTML-encoded and the id is
        // URL-escaped for the path (an id of "a b" becomes a%20b); a null colour gives a
        // transparent border.
        foreach (var col in _collections)
            builder.AddMarkupContent(275, $"<a href=\"/web-reader/collection/{Uri.EscapeDataString(col.Id)}\" style=\"border-left:4px solid {System.Net.WebUtility.HtmlEncode(col.Color ?? "transparent")};padding-left:4px;margin-left:12px\">{System.Net.WebUtility.HtmlEncode(col.Name)}</a>");
        builder.CloseElement();

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "booklist-body");
        builder.AddAttribute(40, Scope);
        // Exactly one of three states renders: spinner while loading, an empty-state card when
        // there are no articles, or the article sections.
        if (_loading)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "loading-stage");
            builder.AddAttribute(43, Scope);
            builder.AddMarkupContent(44, $"<div class=\"loading-spinner\" {Scope}></div>\n");
            builder.OpenElement(45, "p");
            builder.AddAttribute(46, "class", "loading-text");
            builder.AddAttribute(47, Scope);
            builder.AddContent(48, T("Common.Loading"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_articles.Count == 0)
        {
            builder.OpenComponent<SxCard>(49);
            builder.AddAttribute(50, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(51, "p");
                card.AddAttribute(52, Scope);
                card.AddContent(53, T("WebReader.NoArticles"));
                card.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            // The recently-read section appears only if at least one article has LastReadAt, while
            // the recently-saved section always appears once any article exists.
            if (RecentlyRead.Count > 0)
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "section-group");
                builder.AddAttribute(56, Scope);
                builder.OpenElement(57, "h2");
                builder.AddAttribute(58, "class", "section-title");
                builder.AddAttribute(59, Scope);
                builder.AddContent(60, T("WebReader.RecentlyRead"));
                builder.CloseElement();
                builder.AddMarkupContent(61, "\n");
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "article-card-list");
                builder.AddAttribute(64, Scope);
                foreach (var article in RecentlyRead)
                {
                    builder.OpenComponent<SxCard>(65);
                    builder.AddAttribute(66, "ChildContent", (RenderFragment)(card =>
                        RenderArticleItem(card, article, article.LastReadAt!.Value)));
                    builder.CloseComponent();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "section-group");
            builder.AddAttribute(131, Scope);
            builder.OpenElement(132, "h2");
            builder.AddAttribute(133, "class", "section-title");
            builder.AddAttribute(134, Scope);
            builder.AddContent(135, T("WebReader.RecentlySaved"));
            builder.CloseElement();
            builder.AddMarkupContent(136, "\n");
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "article-card-list");
            builder.AddAttribute(139, Scope);
            foreach (var article in RecentlySaved)
            {
                builder.OpenComponent<SxCard>(140);
                builder.AddAttribute(141, "ChildContent", (RenderFragment)(card =>
                    RenderArticleItem(card, article, article.SavedAt)));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(204, "\n\n");

        builder.OpenComponent<SxDialog>(205);
        builder.AddComponentParameter(206, "Title", T("Common.NewCollection"));
        builder.AddComponentParameter(207, "Width", "400px");
        // Visible and VisibleChanged together let the dialog close itself and write the new state
        // back into _showCreateCollection.
        builder.AddComponentParameter(208, "Visible", _showCreateCollection);
        builder.AddComponentParameter(209, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _showCreateCollection = value; }));
        builder.AddAttribute(210, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(211, "div");
            body.AddAttribute(212, "class", "create-collection-form");
            body.AddAttribute(213, Scope);
            body.OpenElement(214, "label");
            body.AddAttribute(215, Scope);
            body.AddContent(216, T("Common.Name"));
            body.CloseElement();
            body.AddMarkupContent(217, "\n");
            body.OpenElement(218, "input");
            body.AddAttribute(219, "placeholder", T("Common.CollectionName"));
            // Manual two-way binding: the field is formatted into value, the onchange binder
            // writes the input back into the field, and SetUpdatesAttributeName tells the renderer
            // that this event updates value, so the DOM and field stay in sync. The field is
            // updated on change, not on each keystroke.
            body.AddAttribute(220, "value", BindConverter.FormatValue(_newCollectionName));
            body.AddAttribute(221, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newCollectionName = value, _newCollectionName));
            body.SetUpdatesAttributeName("value");
            body.AddAttribute(222, Scope);
            body.CloseElement();
            body.AddMarkupContent(223, "\n");
            body.OpenElement(224, "label");
            body.AddAttribute(225, Scope);
            body.AddContent(226, T("Common.Color"));
            body.CloseElement();
            body.AddMarkupContent(227, "\n");
            body.OpenElement(228, "input");
            body.AddAttribute(229, "type", "color");
            body.AddAttribute(230, "value", BindConverter.FormatValue(_newCollectionColor));
            body.AddAttribute(231, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newCollectionColor = value, _newCollectionColor));
            body.SetUpdatesAttributeName("value");
            body.AddAttribute(232, Scope);
            body.CloseElement();
            body.CloseElement();
        }));
        builder.AddAttribute(233, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(234);
            footer.AddComponentParameter(235, "Appearance", ButtonAppearance.Secondary);
            footer.AddComponentParameter(236, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showCreateCollection = false; }));
            footer.AddAttribute(237, "ChildContent", (RenderFragment)(text => text.AddContent(238, T("Common.Cancel"))));
            footer.CloseComponent();
            footer.AddMarkupContent(239, "\n");
            footer.OpenComponent<SxButton>(240);
            footer.AddComponentParameter(241, "Appearance", ButtonAppearance.Primary);
            // Both inputs' current field values are what CreateCollectionAsync reads when this
            // runs.
            footer.AddComponentParameter(242, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateCollectionAsync));
            footer.AddAttribute(243, "ChildContent", (RenderFragment)(text => text.AddContent(244, T("Common.Create"))));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(245, "\n\n");

        builder.OpenComponent<SxDialog>(246);
        builder.AddComponentParameter(247, "Title", T("Common.AddToCollection"));
        builder.AddComponentParameter(248, "Width", "400px");
        builder.AddComponentParameter(249, "Visible", _showCollectionPicker);
        builder.AddComponentParameter(250, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _showCollectionPicker = value; }));
        builder.AddAttribute(251, "ChildContent", (RenderFragment)(body =>
        {
            foreach (var col in _collections)
            {
                body.OpenElement(252, "div");
                body.AddAttribute(253, "class", "collection-pick-item");
                body.AddAttribute(254, Scope);
                body.OpenElement(255, "label");
                body.AddAttribute(256, "class", "collection-check-label");
                body.AddAttribute(257, Scope);
                body.OpenElement(258, "input");
                body.AddAttribute(259, "type", "checkbox");
                // Checked state comes from the membership set loaded for the article in the
                // picker, so it reflects the service rather than earlier clicks.
                body.AddAttribute(260, "checked", _pickerCollectionIds.Contains(col.Id));
                // For a checkbox, Blazor supplies a bool in ChangeEventArgs.Value, which the cast
                // relies on; col is captured per iteration, so each box toggles its own
                // collection.
                body.AddAttribute(261, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleCollectionAsync(col.Id, (bool)e.Value!)));
                body.AddAttribute(262, Scope);
                body.CloseElement();
                body.AddMarkupContent(263, "\n");
                body.OpenElement(264, "span");
                body.AddAttribute(265, Scope);
                body.AddContent(266, col.Name);
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
            }
        }));
        builder.AddAttribute(267, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(268);
            footer.AddComponentParameter(269, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showCollectionPicker = false; }));
            footer.AddAttribute(270, "ChildContent", (RenderFragment)(text => text.AddContent(271, T("Common.Done"))));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one article card's content: a clickable cover, the title, the site, an optional
    /// excerpt, a date, and an actions menu. The caller chooses the date (LastReadAt for read
    /// items, SavedAt for saved ones), and both sections share these sequence numbers because each
    /// call is inside its own card fragment.
    /// </summary>
    private void RenderArticleItem(RenderTreeBuilder builder, WebArticle article, DateTimeOffset date)
    {
        var isBookmark = IsBookmark(article);
        // Bookmarks have no stored HTML to scan, so only full articles get an image cover.
        var coverUrl = isBookmark ? null : GetFirstImageUrl(article.ContentHtml);

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "web-article-list-item");
        builder.AddAttribute(69, Scope);
        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "class", "article-cover");
        builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArticle(article)));
        builder.AddAttribute(73, Scope);
        if (isBookmark)
        {
            builder.AddMarkupContent(74, $"<i class=\"fa-solid fa-star article-cover-icon bookmark-icon\" {Scope}></i>");
        }
        else if (coverUrl != null)
        {
            builder.OpenElement(75, "img");
            builder.AddAttribute(76, "src", coverUrl);
            builder.AddAttribute(77, "alt");
            builder.AddAttribute(78, "class", "article-cover-img");
            builder.AddAttribute(79, "loading", "lazy");
            builder.AddAttribute(80, Scope);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(81, $"<i class=\"fa-solid fa-book-open article-cover-icon article-icon\" {Scope}></i>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n");

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "web-article-meta");
        builder.AddAttribute(85, Scope);
        builder.OpenElement(86, "button");
        builder.AddAttribute(87, "class", "ebook-title-link");
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArticle(article)));
        builder.AddAttribute(89, Scope);
        builder.AddContent(90, article.Title);
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n");
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "web-article-site");
        builder.AddAttribute(94, Scope);
        builder.AddContent(95, article.SiteName ?? new Uri(article.Url).Host);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(article.Excerpt))
        {
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "web-article-excerpt");
            builder.AddAttribute(98, Scope);
            // Long excerpts are cut to 120 characters plus "...".
            builder.AddContent(99, Truncate(article.Excerpt, 120));
            builder.CloseElement();
        }
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "web-article-date");
        builder.AddAttribute(102, Scope);
        // Converted to the machine's local time and formatted with the general short pattern of
        // the current culture.
        builder.AddContent(103, date.ToLocalTime().ToString("g"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n");

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "list-item-actions");
        builder.AddAttribute(107, Scope);
        builder.OpenComponent<SxMenuButton>(108);
        builder.AddComponentParameter(109, "TriggerIcon", "ellipsis-vertical");
        builder.AddComponentParameter(110, "TriggerAppearance", ButtonAppearance.Subtle);
        builder.AddAttribute(111, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<SxMenuItem>(112);
            menu.AddComponentParameter(113, "Text", T("Common.Open"));
            // A bookmark opens its web page, hence the globe icon; for bookmarks the separate
            // "open website" item is omitted because Open already does that.
            menu.AddComponentParameter(114, "Icon", isBookmark ? "globe" : "book-open");
            menu.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create(this, () => OpenArticle(article)));
            menu.CloseComponent();
            if (!isBookmark)
            {
                menu.OpenComponent<SxMenuItem>(116);
                menu.AddComponentParameter(117, "Text", T("Common.OpenWebsite"));
                menu.AddComponentParameter(118, "Icon", "globe");
                menu.AddComponentParameter(119, "OnClick", EventCallback.Factory.Create(this, () => OpenWebsite(article.Url)));
                menu.CloseComponent();
            }
            menu.OpenComponent<SxMenuItem>(120);
            menu.AddComponentParameter(121, "Text", T("Common.AddToCollection"));
            menu.AddComponentParameter(122, "Icon", "folder-plus");
            menu.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create(this, () => OpenCollectionPicker(article.Id)));
            menu.CloseComponent();
            menu.AddMarkupContent(124, "\n");
            menu.OpenComponent<SxMenuItem>(125);
            menu.AddComponentParameter(126, "Text", T("Common.Delete"));
            menu.AddComponentParameter(127, "Icon", "trash");
            menu.AddComponentParameter(128, "OnClick", EventCallback.Factory.Create(this, () => DeleteArticleAsync(article.Id)));
            menu.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribing before loading means a change raised during the initial load still triggers a
    /// reload. InitializeAsync is awaited before either list is requested.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        WebReaderService.ArticlesChanged += OnArticlesChanged;
        await WebReaderService.InitializeAsync();
        _articles = await WebReaderService.ListArticlesAsync();
        _collections = await WebReaderService.ListCollectionsAsync();
        _loading = false;
    }

    /// <summary>
    /// Is async void because it is an event handler. InvokeAsync runs the reload and the
    /// StateHasChanged call on the component's dispatcher, since the event need not come from a UI
    /// callback and would otherwise cause no re-render.
    /// </summary>
    private async void OnArticlesChanged()
    {
        await InvokeAsync(async () =>
        {
            await ReloadAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Reloads both lists but leaves _loading untouched, since it runs only after the first load.
    /// </summary>
    private async Task ReloadAsync()
    {
        _articles = await WebReaderService.ListArticlesAsync();
        _collections = await WebReaderService.ListCollectionsAsync();
    }

    /// <summary>
    /// Without this, the service's event would keep a reference to the component and keep calling
    /// it after it leaves the page.
    /// </summary>
    public void Dispose()
    {
        WebReaderService.ArticlesChanged -= OnArticlesChanged;
    }

    /// <summary>
    /// A null or empty ContentHtml marks a saved link rather than a captured article;
    /// whitespace-only HTML still counts as an article, but it has no cover image.
    /// </summary>
    private static bool IsBookmark(WebArticle article) =>
        string.IsNullOrEmpty(article.ContentHtml);

    /// <summary>
    /// Returns the first image's src, or null when the HTML is blank or holds no matching img tag.
    /// </summary>
    private static string? GetFirstImageUrl(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return null;
        var match = ImgSrcRegex.Match(html);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Bookmarks open their URL in the embedded browser host or a new window, while articles with
    /// content go to the in-app reader by id.
    /// </summary>
    private async Task OpenArticle(WebArticle article)
    {
        if (IsBookmark(article))
        {
            if (BrowserHost.IsAvailable)
                BrowserHost.ShowBrowser(article.Url);
            else
                await JS.InvokeVoidAsync("open", article.Url, "_blank");
        }
        else
        {
            // The reader page opens by article id through the navigation service.
            await WebReaderNav.OpenArticleAsync(article.Id);
        }
    }

    /// <summary>
    /// Uses the same host-or-new-window choice as bookmarks in OpenArticle, for an article's source
    /// site.
    /// </summary>
    private async Task OpenWebsite(string url)
    {
        if (BrowserHost.IsAvailable)
            BrowserHost.ShowBrowser(url);
        else
            await JS.InvokeVoidAsync("open", url, "_blank");
    }

    /// <summary>
    /// With the host available, the browser opens with no URL; otherwise the app navigates to its
    /// own browser route.
    /// </summary>
    private void OpenBrowser()
    {
        if (BrowserHost.IsAvailable)
            BrowserHost.ShowBrowser(null);
        else
            Navigation.NavigateTo("/web-reader/browser");
    }

    private void OpenCreateCollectionDialog()
    {
        _showCreateCollection = true;
    }

    /// <summary>
    /// A blank or whitespace name returns with no message and leaves the dialog open. The name is
    /// trimmed before saving, and after a create only the name is reset, not the colour.
    /// </summary>
    private async Task CreateCollectionAsync()
    {
        if (string.IsNullOrWhiteSpace(_newCollectionName)) return;
        await WebReaderService.CreateCollectionAsync(_newCollectionName.Trim(), _newCollectionColor);
        // Collections are re-fetched so the new one appears in the links and the picker on this
        // render.
        _collections = await WebReaderService.ListCollectionsAsync();
        _newCollectionName = "";
        _showCreateCollection = false;
    }

    /// <summary>
    /// Memberships are loaded before the dialog becomes visible so that the checkboxes open in the
    /// stored state.
    /// </summary>
    private async Task OpenCollectionPicker(string articleId)
    {
        _pickerArticleId = articleId;
        var existing = await WebReaderService.GetArticleCollectionIdsAsync(articleId);
        _pickerCollectionIds = new HashSet<string>(existing);
        _showCollectionPicker = true;
    }

    /// <summary>
    /// Adds or removes the article according to the new checkbox state, then re-reads memberships
    /// from the service instead of editing the set locally, so the boxes show what was actually
    /// stored.
    /// </summary>
    private async Task ToggleCollectionAsync(string collectionId, bool isChecked)
    {
        if (_pickerArticleId is null) return;
        if (isChecked)
            await WebReaderService.AddToCollectionAsync(collectionId, _pickerArticleId);
        else
            await WebReaderService.RemoveFromCollectionAsync(collectionId, _pickerArticleId);

        var ids = await WebReaderService.GetArticleCollectionIdsAsync(_pickerArticleId);
        _pickerCollectionIds = new HashSet<string>(ids);
    }

    /// <summary>
    /// Only the article list is refreshed here; collections are left as they were.
    /// </summary>
    private async Task DeleteArticleAsync(string articleId)
    {
        await WebReaderService.DeleteArticleAsync(articleId);
        _articles = await WebReaderService.ListArticlesAsync();
    }

    /// <summary>
    /// For example, a 130-character text gives its first 120 characters plus "...", which is 123
    /// characters; text of exactly 120 characters is returned unchanged.
    /// </summary>
    private static string Truncate(string text, int maxLength) =>
        text.Length > maxLength ? text[..maxLength] + "..." : text;

    /// <summary>
    /// Looks up the key for the current culture on every call, so a locale change shows on the next
    /// render.
    /// </summary>
    private string T(string key) => AppTranslations.Get(Locale.CultureName, key);
}
