/*
 * Shows the web articles in one reading collection, looked up from the route's CollectionId, and
 * lets the user search, rename or delete the collection and open, remove or delete each article.
 * OnInitializedAsync initializes the web reader service and then loads the collection and its
 * articles into private fields. BuildRenderTree and RenderArticle build the markup by hand from
 * those fields. Each menu or dialog action calls the service and then re-fetches only the state it
 * changed, so the next render shows it. All visible text goes through T, which looks up each key
 * in the current locale.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NextUI.Blazor.Components;
using NextUI.Core;
using CyveRel.Services;
using CyveRel.Services.WebReader;

namespace CyveRel.Components.Pages;

[Route("/web-reader/collection/{CollectionId}")]
public class WebCollectionPage : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every element the component opens, and also written
    /// literally into the two raw markup strings in the body, so those strings must be edited
    /// together with this value.
    /// </summary>
    private const string Scope = "b-hidsq0p7ou";

    [Inject] private ILocaleState Locale { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IWebReaderService WebReaderService { get; set; } = null!;

    [Parameter] public string CollectionId { get; set; } = "";

    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows the loading stage
    /// rather than the empty message.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Stays null when no listed collection has the route id; the title then falls back to the
    /// localized default, and a rename then passes a null color.
    /// </summary>
    private WebCollection? _collection;
    private IReadOnlyList<WebArticle> _articles = Array.Empty<WebArticle>();
    private string _searchText = "";
    private string _renameText = "";
    private bool _showRenameDialog;

    private IReadOnlyList<WebArticle> FilteredArticles
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                return _articles
                    .Where(a =>
                        a.Title.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                        (a.SiteName?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                        a.Url.Contains(_searchText, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            return _articles;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Used both for the page title component and the visible heading, so both change together
        // after a rename.
        var title = _collection?.Name ?? T("WebCollection.DefaultTitle");

        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "web-collection-page");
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
        builder.AddContent(17, title);
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n                ");
        builder.OpenElement(19, "p");
        builder.AddAttribute(20, Scope);
        builder.AddContent(21, T("Common.Total"));
        builder.AddContent(22, " ");
        // Shows the unfiltered count, so the total stays the same while a search narrows the list.
        builder.AddContent(23, _articles.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n            ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "booklist-controls");
        builder.AddAttribute(27, Scope);
        builder.OpenComponent<SxSearch>(28);
        builder.AddComponentParameter(29, "Placeholder", T("Common.SearchPlaceholder"));
        builder.AddComponentParameter(30, "Value", _searchText);
        // Stores the new text, and the callback's re-render then applies FilteredArticles.
        builder.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
        {
            _searchText = value;
            OnSearchChanged();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(32, "\n                ");
        builder.OpenComponent<SxMenuButton>(33);
        builder.AddComponentParameter(34, "TriggerIcon", "ellipsis-vertical");
        builder.AddComponentParameter(35, "TriggerAppearance", ButtonAppearance.Subtle);
        builder.AddAttribute(36, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<SxMenuItem>(37);
            menu.AddComponentParameter(38, "Text", T("WebCollection.RenameCollection"));
            menu.AddComponentParameter(39, "Icon", "pen");
            menu.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create(this, OpenRenameDialog));
            menu.CloseComponent();
            menu.AddMarkupContent(41, "\n                    ");
            menu.OpenComponent<SxMenuItem>(42);
            menu.AddComponentParameter(43, "Text", T("WebCollection.DeleteCollection"));
            menu.AddComponentParameter(44, "Icon", "trash");
            menu.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create(this, DeleteCollectionAsync));
            menu.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n\n    ");

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "booklist-body");
        builder.AddAttribute(49, Scope);
        if (_loading)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "loading-stage");
            builder.AddAttribute(52, Scope);
            builder.AddMarkupContent(53, "<div class=\"loading-spinner\" b-hidsq0p7ou></div>\n                ");
            builder.OpenElement(54, "p");
            builder.AddAttribute(55, "class", "loading-text");
            builder.AddAttribute(56, Scope);
            builder.AddContent(57, T("Common.Loading"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (FilteredArticles.Count == 0)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "empty-stage");
            builder.AddAttribute(60, Scope);
            builder.AddMarkupContent(61, "<i class=\"fa-regular fa-folder-open empty-icon\" b-hidsq0p7ou></i>\n                ");
            builder.OpenElement(62, "p");
            builder.AddAttribute(63, "class", "empty-text");
            builder.AddAttribute(64, Scope);
            builder.AddContent(65, T("WebCollection.Empty"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Every card reuses sequence number 66, and RenderArticle continues the numbering from
            // 68 to 113, which is why the code after the body resumes at 114.
            foreach (var article in FilteredArticles)
            {
                builder.OpenComponent<SxCard>(66);
                // Captures the loop variable, so each card's fragment and its menu callbacks act
                // on that card's own article id.
                builder.AddAttribute(67, "ChildContent", (RenderFragment)(card => RenderArticle(card, article)));
                builder.CloseComponent();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(114, "\n\n");

        builder.OpenComponent<SxDialog>(115);
        builder.AddComponentParameter(116, "Title", T("WebCollection.RenameCollection"));
        builder.AddComponentParameter(117, "Width", "400px");
        builder.AddComponentParameter(118, "Visible", _showRenameDialog);
        // Keeps the field in step when the dialog hides itself; without it the next render would
        // pass Visible true again and reopen it.
        builder.AddComponentParameter(119, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value =>
        {
            _showRenameDialog = value;
        }));
        builder.AddAttribute(120, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(121, "div");
            content.AddAttribute(122, "class", "rename-collection-form");
            content.AddAttribute(123, Scope);
            content.OpenElement(124, "label");
            content.AddAttribute(125, Scope);
            content.AddContent(126, T("Common.Name"));
            content.CloseElement();
            content.AddMarkupContent(127, "\n            ");
            content.OpenElement(128, "input");
            content.AddAttribute(129, "placeholder", T("Common.CollectionName"));
            content.AddAttribute(130, "value", BindConverter.FormatValue(_renameText));
            // The binder writes the field on the change event rather than on each keystroke.
            // OpenRenameDialog fills the field before the dialog opens.
            content.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this, value =>
            {
                _renameText = value;
            }, _renameText));
            // Tells the renderer that this change event updates the input's value attribute, so
            // the bound value and the DOM stay consistent on the next diff.
            content.SetUpdatesAttributeName("value");
            content.AddAttribute(132, Scope);
            content.CloseElement();
            content.CloseElement();
        }));
        builder.AddAttribute(133, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(134);
            footer.AddComponentParameter(135, "Appearance", ButtonAppearance.Secondary);
            // Cancel only hides the dialog and leaves _renameText as typed; reopening through
            // OpenRenameDialog resets it to the current name.
            footer.AddComponentParameter(136, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _showRenameDialog = false;
            }));
            footer.AddAttribute(137, "ChildContent", (RenderFragment)(label => label.AddContent(138, T("Common.Cancel"))));
            footer.CloseComponent();
            footer.AddMarkupContent(139, "\n        ");
            footer.OpenComponent<SxButton>(140);
            footer.AddComponentParameter(141, "Appearance", ButtonAppearance.Primary);
            footer.AddComponentParameter(142, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RenameCollectionAsync));
            footer.AddAttribute(143, "ChildContent", (RenderFragment)(label => label.AddContent(144, T("Common.Save"))));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one card body: the clickable title, the source, an optional shortened excerpt, the
    /// saved time, and a menu with open, remove and delete actions.
    /// </summary>
    private void RenderArticle(RenderTreeBuilder card, WebArticle article)
    {
        card.OpenElement(68, "div");
        card.AddAttribute(69, "class", "web-article-list-item");
        card.AddAttribute(70, Scope);

        card.OpenElement(71, "div");
        card.AddAttribute(72, "class", "web-article-meta");
        card.AddAttribute(73, Scope);
        card.OpenElement(74, "button");
        card.AddAttribute(75, "class", "ebook-title-link");
        card.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArticle(article.Id)));
        card.AddAttribute(77, Scope);
        card.AddContent(78, article.Title);
        card.CloseElement();
        card.AddMarkupContent(79, "\n                            ");
        card.OpenElement(80, "div");
        card.AddAttribute(81, "class", "web-article-site");
        card.AddAttribute(82, Scope);
        card.AddContent(83, article.SiteName ?? new Uri(article.Url).Host);
        card.CloseElement();
        if (!string.IsNullOrWhiteSpace(article.Excerpt))
        {
            card.OpenElement(84, "div");
            card.AddAttribute(85, "class", "web-article-excerpt");
            card.AddAttribute(86, Scope);
            card.AddContent(87, Truncate(article.Excerpt, 120));
            card.CloseElement();
        }
        card.OpenElement(88, "div");
        card.AddAttribute(89, "class", "web-article-date");
        card.AddAttribute(90, Scope);
        // Converts the saved time to local time and formats it with the general short date and
        // time pattern of the current culture.
        card.AddContent(91, article.SavedAt.ToLocalTime().ToString("g"));
        card.CloseElement();
        card.CloseElement();
        card.AddMarkupContent(92, "\n                        ");

        card.OpenElement(93, "div");
        card.AddAttribute(94, "class", "list-item-actions");
        card.AddAttribute(95, Scope);
        card.OpenComponent<SxMenuButton>(96);
        card.AddComponentParameter(97, "TriggerIcon", "ellipsis-vertical");
        card.AddComponentParameter(98, "TriggerAppearance", ButtonAppearance.Subtle);
        card.AddAttribute(99, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<SxMenuItem>(100);
            menu.AddComponentParameter(101, "Text", T("Common.Open"));
            menu.AddComponentParameter(102, "Icon", "book-open");
            menu.AddComponentParameter(103, "OnClick", EventCallback.Factory.Create(this, () => OpenArticle(article.Id)));
            menu.CloseComponent();
            menu.AddMarkupContent(104, "\n                                ");
            menu.OpenComponent<SxMenuItem>(105);
            menu.AddComponentParameter(106, "Text", T("WebCollection.RemoveFromCollection"));
            menu.AddComponentParameter(107, "Icon", "xmark");
            menu.AddComponentParameter(108, "OnClick", EventCallback.Factory.Create(this, () => RemoveFromCollectionAsync(article.Id)));
            menu.CloseComponent();
            menu.AddMarkupContent(109, "\n                                ");
            menu.OpenComponent<SxMenuItem>(110);
            menu.AddComponentParameter(111, "Text", T("Common.Delete"));
            menu.AddComponentParameter(112, "Icon", "trash");
            menu.AddComponentParameter(113, "OnClick", EventCallback.Factory.Create(this, () => DeleteArticleAsync(article.Id)));
            menu.CloseComponent();
        }));
        card.CloseComponent();
        card.CloseElement();

        card.CloseElement();
    }

    /// <summary>
    /// The service must be initialized before LoadDataAsync queries it. _loading is cleared only
    /// after both awaits, and the framework renders again once this task completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await WebReaderService.InitializeAsync();
        await LoadDataAsync();
        _loading = false;
    }

    /// <summary>
    /// Finds the collection by scanning the full collection list for a matching id, then fetches
    /// that collection's articles by the route id, whether or not a match was found.
    /// </summary>
    private async Task LoadDataAsync()
    {
        var collections = await WebReaderService.ListCollectionsAsync();
        _collection = collections.FirstOrDefault(c => c.Id == CollectionId);
        _articles = await WebReaderService.GetCollectionArticlesAsync(CollectionId);
    }

    private void OpenArticle(string articleId)
    {
        Navigation.NavigateTo($"/read/web/{articleId}");
    }

    private void OnSearchChanged()
    {
    }

    /// <summary>
    /// Seeds the input with the current name, or an empty string when the collection was not found,
    /// before showing the dialog.
    /// </summary>
    private void OpenRenameDialog()
    {
        _renameText = _collection?.Name ?? "";
        _showRenameDialog = true;
    }

    /// <summary>
    /// A blank or whitespace-only name returns early and leaves the dialog open. Otherwise the
    /// trimmed name is saved with the current color passed along. The collection list is then
    /// re-read so _collection and the title show the stored name, and only then is the dialog
    /// closed.
    /// </summary>
    private async Task RenameCollectionAsync()
    {
        if (string.IsNullOrWhiteSpace(_renameText)) return;
        await WebReaderService.UpdateCollectionAsync(CollectionId, _renameText.Trim(), _collection?.Color);
        var collections = await WebReaderService.ListCollectionsAsync();
        _collection = collections.FirstOrDefault(c => c.Id == CollectionId);
        _showRenameDialog = false;
    }

    /// <summary>
    /// Navigates back to the web reader list after the delete call completes, without any
    /// confirmation step.
    /// </summary>
    private async Task DeleteCollectionAsync()
    {
        await WebReaderService.DeleteCollectionAsync(CollectionId);
        Navigation.NavigateTo("/web-reader");
    }

    /// <summary>
    /// Removes only this collection's link to the article, then re-fetches the collection's
    /// articles so the card disappears and the total drops.
    /// </summary>
    private async Task RemoveFromCollectionAsync(string articleId)
    {
        await WebReaderService.RemoveFromCollectionAsync(CollectionId, articleId);
        _articles = await WebReaderService.GetCollectionArticlesAsync(CollectionId);
    }

    /// <summary>
    /// Calls the service with the article id alone, with no collection id, then reloads this
    /// collection's list the same way a removal does.
    /// </summary>
    private async Task DeleteArticleAsync(string articleId)
    {
        await WebReaderService.DeleteArticleAsync(articleId);
        _articles = await WebReaderService.GetCollectionArticlesAsync(CollectionId);
    }

    /// <summary>
    /// Cuts only when the text is strictly longer than maxLength. A 150-character excerpt with a
    /// limit of 120 becomes its first 120 characters plus "...", 123 characters in all; a text of
    /// exactly 120 characters is returned unchanged.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        return text.Length > maxLength ? text[..maxLength] + "..." : text;
    }

    /// <summary>
    /// Reads Locale.CultureName on every call, so the next render uses the current language without
    /// any cached strings.
    /// </summary>
    private string T(string key) => AppTranslations.Get(Locale.CultureName, key);
}
