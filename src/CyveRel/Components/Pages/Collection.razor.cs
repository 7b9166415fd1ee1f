/*
 * Shows one book collection with search, list or grid layouts, favorite stars, and adding books to
 * other user collections; depending on the collection's kind, it can also refresh or delete it.
 * Each parameter change cancels the previous load, bumps a generation counter, clears page state
 * and starts a background load of the collection, its books, local books for smart collections,
 * favorites and all user collections. Book lists reach the screen through Virtualize components
 * whose item providers slice the filtered lists, with grid rows chunked by the current column
 * count. Any change to search text, layout or column count therefore goes through
 * RefreshVirtualizedAsync. Covers are extracted in the background into a locked dictionary that
 * rendering reads, and a JS width observer registered after the first render keeps the column
 * count current until Dispose removes it.
 */
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using NextUI.Blazor.Components;
using NextUI.Blazor.Services;
using NextUI.Core;
using CyveRel.Services;
using CyveRel.Services.Ebook;
using CyveRel.Services.LocalLibrary;

namespace CyveRel.Components.Pages;

/// <summary>
/// The route value fills CollectionId, and OnParametersSet reloads everything whenever it changes,
/// including when navigating from one collection to another.
/// </summary>
[Route("/collection/{CollectionId}")]
public class Collection : ComponentBase, IDisposable
{
    /// <summary>
    /// Used by T for every translated string; its Changed event is subscribed in OnInitialized and
    /// removed in Dispose so the page re-renders in the new language.
    /// </summary>
    [Inject]
    private ILocaleState Locale { get; set; }

    [Inject]
    private IFavoriteStore FavoriteStore { get; set; }

    /// <summary>
    /// Stores the layout choice per page under the key "collection:{CollectionId}", so each
    /// collection remembers its own list or grid mode.
    /// </summary>
    [Inject]
    private LayoutModeStore LayoutStore { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; }

    [Inject]
    private INavStackService NavStack { get; set; }

    [Inject]
    private IReaderNavigationService ReaderNav { get; set; }

    [Inject]
    private IEbookLibraryService LibraryService { get; set; }

    [Inject]
    private ICollectionService CollectionService { get; set; }

    [Parameter]
    public string CollectionId { get; set; } = "";

    /// <summary>
    /// Stays null while loading and also when the service finds no collection for the id; the title
    /// then falls back to the translated default.
    /// </summary>
    private BookCollection? CurrentCollection { get; set; }
    private List<CyveRel.Ebook.Core.BookRecord> Books { get; set; } = new();
    /// <summary>
    /// Filled only for Smart collections; for other kinds it stays an empty list.
    /// </summary>
    private List<LocalIndexedBook> LocalBooks { get; set; } = new();
    /// <summary>
    /// Replaced as a whole from the store after each toggle instead of being edited in place.
    /// </summary>
    private IReadOnlySet<string> FavoriteIds { get; set; } = new HashSet<string>();

    private string SearchText { get; set; } = string.Empty;

    /// <summary>
    /// Id of the book the add-to-collection dialog is acting on; it is read when a checkbox
    /// changes, not when the dialog opens.
    /// </summary>
    private string? CollectionPickerBookId { get; set; }
    /// <summary>
    /// Holds only User-kind collections, and is patched locally after picker toggles so the
    /// checkboxes update without a refetch.
    /// </summary>
    private List<BookCollection> AllUserCollections { get; set; } = new();
    private bool ShowCollectionPickerDialog { get; set; }

    private DisplayMode LayoutMode { get; set; }
    /// <summary>
    /// Starts at 5 until JS reports a real value; every grid row and placeholder row uses it, and
    /// it is kept at 1 or more because Enumerable.Chunk throws for sizes below 1.
    /// </summary>
    private int GridColumns { get; set; } = 5;
    /// <summary>
    /// Counts the unfiltered lists, so the header keeps showing the full total while a search hides
    /// some books.
    /// </summary>
    private int TotalBookCount => Books.Count + LocalBooks.Count;
    private string GridTemplateStyle => $"grid-template-columns: repeat({GridColumns}, minmax(0, 1fr));";
    /// <summary>
    /// Recomputed on every access; with a search term it builds a new list matching title or author
    /// case-insensitively, and a null title or author never matches. Example: "tol" matches a book
    /// whose author is "Tolstoy".
    /// </summary>
    private List<CyveRel.Ebook.Core.BookRecord> FilteredBooks => string.IsNullOrWhiteSpace(SearchText)
        ? Books
        : Books.Where(x => (x.Title?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true) || (x.Author?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true)).ToList();
    private List<LocalIndexedBook> FilteredLocalBooks => string.IsNullOrWhiteSpace(SearchText)
        ? LocalBooks
        : LocalBooks.Where(x => (x.Title?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true) || (x.Author?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true)).ToList();
    /// <summary>
    /// Captured from the render tree and stays null until the matching Virtualize has rendered;
    /// RefreshVirtualizedAsync checks each one before calling it.
    /// </summary>
    private Virtualize<CyveRel.Ebook.Core.BookRecord>? _listVirtualize;
    private Virtualize<BookRow>? _gridVirtualize;
    private Virtualize<LocalBookRow>? _localGridVirtualize;
    /// <summary>
    /// Handed to JS so the width observer can call OnGridHostWidthChanged; it is created on first
    /// render and disposed in Dispose.
    /// </summary>
    private DotNetObjectReference<Collection>? _selfRef;
    /// <summary>
    /// Maps book id to cover path, where a null value means extraction was tried and gave no cover.
    /// A background task writes to it while rendering reads from it, so every access takes a lock
    /// on it.
    /// </summary>
    private readonly Dictionary<string, string?> _coverPaths = new();
    /// <summary>
    /// Hidden color input captured during rendering so TriggerColorPicker can open it.
    /// </summary>
    private ElementReference _colorInput;
    /// <summary>
    /// Cancelled and replaced on each parameter update and cancelled in Dispose, which stops a load
    /// that belongs to a page state that no longer exists.
    /// </summary>
    private CancellationTokenSource _loadCts = new();
    private bool _hasLoaded;
    /// <summary>
    /// Tags each load so a late load for an earlier CollectionId cannot mark the current page as
    /// loaded.
    /// </summary>
    private int _loadGeneration;

    /// <summary>
    /// Shown by the list Virtualize while rows are being fetched: a cover-sized block followed by
    /// two text bars.
    /// </summary>
    private const string ListPlaceholderMarkup =
        "<div class=\"collection-list-item\"><div class=\"ph\" style=\"width:4.5rem;height:6rem;border-radius:var(--sx-radius-md,0.5rem);flex-shrink:0\"></div>" +
        "<div class=\"collection-meta\"><div class=\"ph\" style=\"width:60%;height:1em\"></div>" +
        "<div class=\"ph\" style=\"width:35%;height:0.85em\"></div></div></div>";

    /// <summary>
    /// One placeholder grid card; RenderGridPlaceholder repeats it GridColumns times to fill a row.
    /// </summary>
    private const string GridPlaceholderCardMarkup =
        "<div class=\"ebook-grid-card\"><div class=\"ebook-grid-item\"><div class=\"ebook-grid-cover-wrap\">" +
        "<div class=\"ph\" style=\"width:100%;aspect-ratio:3/4;border-radius:var(--sx-radius-md,0.5rem)\"></div></div>" +
        "<div class=\"ph\" style=\"width:80%;height:calc(2 * 1.35em)\"></div></div></div>";

    /// <summary>
    /// Runs on first render and on every later parameter change. The old token is cancelled before
    /// anything else so an in-flight load cannot write its results over the new collection's state.
    /// </summary>
    protected override void OnParametersSet()
    {
        _loadCts.Cancel();
        _loadCts.Dispose();
        _loadCts = new CancellationTokenSource();
        _loadGeneration++;

        // Any stored mode other than Grid, including nothing stored yet, gives List.
        LayoutMode = LayoutStore.GetMode($"collection:{CollectionId}") == ViewLayoutMode.Grid
            ? DisplayMode.Grid
            : DisplayMode.List;
        _hasLoaded = false;

        CurrentCollection = null;
        Books = new List<CyveRel.Ebook.Core.BookRecord>();
        LocalBooks = new List<LocalIndexedBook>();
        SearchText = string.Empty;
        // Locked because a cover extraction started for the previous collection may still be
        // writing.
        lock (_coverPaths) _coverPaths.Clear();

        // Fire-and-forget is acceptable here because LoadDataAsync catches its own exceptions.
        _ = LoadDataAsync(_loadCts.Token, _loadGeneration);
    }

    /// <summary>
    /// Wraps ReloadAsync for the parameter-driven load. A cancelled load returns and leaves the
    /// spinner to the newer load; any other exception is swallowed and the page still leaves the
    /// loading state, showing whatever lists were assigned.
    /// </summary>
    private async Task LoadDataAsync(CancellationToken ct, int generation)
    {
        try
        {
            await ReloadAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
        }
        // Example: opening collection A starts generation 1 and moving to B makes it 2; if A's
        // load then finishes without throwing, 1 != 2 and it returns without touching _hasLoaded.
        if (generation != _loadGeneration) return;
        _hasLoaded = true;
        // InvokeAsync moves the re-render onto the renderer's context, since this continuation may
        // run elsewhere.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// JS interop and the .booklist-body element are only available after the first render, so the
    /// observer is registered here rather than during initialization.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _selfRef = DotNetObjectReference.Create(this);
            // The callback method name is passed as a string, so the JS side invokes the
            // JSInvokable method with exactly this name.
            await JS.InvokeVoidAsync("cyverelLayout.observeWidth", ".booklist-body", _selfRef, "OnGridHostWidthChanged");
            await UpdateGridColumnsAsync();
        }
    }

    /// <summary>
    /// Asks JS for a column count and clamps it to at least 1. An unchanged value skips the
    /// virtualizer refresh, and JS failures are ignored so GridColumns keeps its last value.
    /// </summary>
    private async Task UpdateGridColumnsAsync()
    {
        try
        {
            var cols = await JS.InvokeAsync<int>("cyverelLayout.getGridColumns", ".booklist-body", 10, 0.75);
            cols = Math.Max(1, cols);
            if (cols == GridColumns) return;
            GridColumns = cols;
            await RefreshVirtualizedAsync();
        }
        catch { /* JS not available */ }
    }

    [JSInvokable]
    public async Task OnGridHostWidthChanged(double width)
    {
        if (LayoutMode != DisplayMode.Grid || width <= 0) return;
        var cols = Math.Max(1, (int)Math.Floor(width / 160));
        if (cols == GridColumns) return;
        GridColumns = cols;
        await RefreshVirtualizedAsync();
    }

    /// <summary>
    /// Copies CollectionId before leaving for the thread pool so a parameter change during the
    /// fetch cannot switch ids mid-load. All fetching happens in Task.Run, and results are assigned
    /// only after the cancellation check. Callers that pass no token, such as RemoveBookAsync,
    /// cannot be cancelled.
    /// </summary>
    private async Task ReloadAsync(CancellationToken ct = default)
    {
        var collectionId = CollectionId;
        var (col, bks, lbs, fav, allUser) = await Task.Run(async () =>
        {
            ct.ThrowIfCancellationRequested();
            var c = await CollectionService.GetCollectionAsync(collectionId, ct);
            List<CyveRel.Ebook.Core.BookRecord> b = new();
            List<LocalIndexedBook> l = new();
            // When no collection is found, the books stay empty but favorites and the user
            // collection list are still loaded.
            if (c is not null)
            {
                var bResult = await CollectionService.GetCollectionBooksAsync(collectionId, ct);
                b = bResult.ToList();
                // Only Smart collections contribute locally indexed books.
                if (c.Kind == BookCollectionKind.Smart)
                {
                    var lResult = await CollectionService.GetSmartCollectionLocalBooksAsync(collectionId, ct);
                    l = lResult.ToList();
                }
            }
            // The favorites call takes no token, so a cancellation only takes effect at the checks
            // around it.
            var favResult = await FavoriteStore.GetFavoritesAsync();
            // Only User-kind collections can be targets in the add-to-collection dialog.
            var allC = (await CollectionService.ListCollectionsAsync(ct)).Where(x => x.Kind == BookCollectionKind.User).ToList();
            return (c, b, l, favResult, allC);
        }, ct);
        // Checked again after the fetch so a load cancelled while it was running does not
        // overwrite state that now belongs to a newer load.
        ct.ThrowIfCancellationRequested();

        CurrentCollection = col;
        Books = bks;
        LocalBooks = lbs;
        FavoriteIds = fav;
        AllUserCollections = allUser;

        // Covers are extracted after the lists are set and the page re-renders once when every
        // book has been processed; until then each cover shows its fallback glyph.
        if (col is not null && bks.Count > 0)
            _ = Task.Run(async () =>
            {
                await ExtractCoversAsync();
                await InvokeAsync(StateHasChanged);
            });

        // Makes the Virtualize components query their providers again, which now read the new
        // lists.
        await RefreshVirtualizedAsync();
    }

    private async Task ContinueAsync(string bookId) =>
        await ReaderNav.OpenAtLastPositionAsync(bookId);

    /// <summary>
    /// Library books open /book-info/{id} with a string id, and locally indexed books open
    /// /ebook-info/{id} with an int id.
    /// </summary>
    private void OpenBookInfo(string bookId) =>
        NavStack.NavigateTo($"/book-info/{bookId}");

    private void OpenLocalBookInfo(int localBookId) =>
        NavStack.NavigateTo($"/ebook-info/{localBookId}");

    /// <summary>
    /// The store is re-read after the toggle rather than flipping the local set, so the stars match
    /// what the store holds.
    /// </summary>
    private async Task ToggleFavoriteAsync(string bookId)
    {
        await FavoriteStore.ToggleFavoriteAsync(bookId);
        FavoriteIds = await FavoriteStore.GetFavoritesAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Backs the Refresh menu item shown for Smart collections. It shows the spinner first and uses
    /// the current load token so navigating away cancels it; unlike LoadDataAsync it has no
    /// generation check.
    /// </summary>
    private async Task ManualReloadAsync()
    {
        _hasLoaded = false;
        StateHasChanged();
        try
        {
            await ReloadAsync(_loadCts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
        }
        _hasLoaded = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// After removal the whole collection is reloaded without a token and without showing the
    /// spinner.
    /// </summary>
    private async Task RemoveBookAsync(string bookId)
    {
        await CollectionService.RemoveBookFromCollectionAsync(CollectionId, bookId);
        await ReloadAsync();
    }

    /// <summary>
    /// The page leaves straight after deletion because the collection it shows no longer exists.
    /// </summary>
    private async Task DeleteCollectionAsync()
    {
        await CollectionService.DeleteCollectionAsync(CollectionId);
        NavStack.NavigateTo("/ebook-library");
    }

    /// <summary>
    /// Persists the choice for this collection and refreshes the virtualizers of the new layout.
    /// Switching to grid also re-measures columns, because OnGridHostWidthChanged ignores width
    /// changes while in list mode.
    /// </summary>
    private void SetLayout(DisplayMode mode)
    {
        LayoutMode = mode;
        LayoutStore.SetMode($"collection:{CollectionId}", mode == DisplayMode.Grid ? ViewLayoutMode.Grid : ViewLayoutMode.List);
        _ = RefreshVirtualizedAsync();
        if (mode == DisplayMode.Grid)
            _ = UpdateGridColumnsAsync();
    }

    /// <summary>
    /// The providers read SearchText each time they are queried, so refreshing the virtualizers is
    /// all a search change needs.
    /// </summary>
    private void OnSearchChanged()
    {
        _ = RefreshVirtualizedAsync();
    }

    /// <summary>
    /// Clicks the captured hidden color input through JS, which opens the browser's native color
    /// picker.
    /// </summary>
    private async Task TriggerColorPicker() =>
        await JS.InvokeVoidAsync("HTMLElement.prototype.click.call", _colorInput);

    /// <summary>
    /// An empty color or a missing collection is ignored. After saving, the collection is fetched
    /// again instead of changing the local copy.
    /// </summary>
    private async Task OnColorChanged(ChangeEventArgs args)
    {
        var color = args.Value?.ToString();
        if (CurrentCollection is not null && !string.IsNullOrWhiteSpace(color))
        {
            await CollectionService.UpdateCollectionColorAsync(CollectionId, color);
            var updated = await CollectionService.GetCollectionAsync(CollectionId);
            CurrentCollection = updated;
        }
    }

    /// <summary>
    /// Renders the page title, a wrapper holding header and body, and the picker dialog. The dialog
    /// is always in the tree and shown or hidden through its Visible parameter. Sequence numbers
    /// are fixed literals so Blazor's diffing can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", CurrentCollection?.Name ?? T("Collection.DefaultTitle"));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "collection-page");
        builder.AddContent(4, RenderHeader());
        builder.AddContent(5, RenderBody());
        builder.CloseElement();

        builder.AddContent(6, RenderCollectionPicker());
    }

    private RenderFragment RenderHeader() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "booklist-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "booklist-header-row");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "booklist-title-group");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "booklist-title-line");
        // The color dot and hidden input appear only when the collection has a color and its Kind
        // equals the default value of its enum.
        if (CurrentCollection is not null && CurrentCollection.Color is not null && CurrentCollection.Kind == default)
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "collection-color-dot-btn");
            builder.AddAttribute(10, "style", "background:" + CurrentCollection.Color);
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TriggerColorPicker));
            builder.AddAttribute(12, "title", T("Collection.ChangeColor"));
            builder.CloseElement();

            builder.OpenElement(13, "input");
            builder.AddAttribute(14, "type", "color");
            builder.AddAttribute(15, "class", "collection-color-hidden");
            builder.AddAttribute(16, "value", CurrentCollection.Color ?? "#4CAF50");
            builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnColorChanged));
            // Keeps _colorInput pointing at the rendered input for TriggerColorPicker.
            builder.AddElementReferenceCapture(18, element => _colorInput = element);
            builder.CloseElement();
        }
        builder.OpenElement(19, "h1");
        builder.AddContent(20, CurrentCollection?.Name ?? T("Collection.DefaultTitle"));
        builder.CloseElement();
        builder.OpenElement(21, "p");
        // Renders as the total count, a space and the translated word, for example "12 books".
        builder.AddContent(22, TotalBookCount);
        builder.AddContent(23, " ");
        builder.AddContent(24, T("Collection.Books"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "booklist-controls");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "layout-toggle-group");
        builder.AddContent(29, RenderLayoutButton(DisplayMode.List, "Common.ListMode", "layout-icon-list"));
        builder.AddContent(30, RenderLayoutButton(DisplayMode.Grid, "Common.GridMode", "layout-icon-grid"));
        builder.CloseElement();

        builder.OpenComponent<SxSearch>(31);
        builder.AddComponentParameter(32, "Placeholder", T("Common.SearchBooks"));
        builder.AddComponentParameter(33, "Value", SearchText);
        // The search box reports each new value here, and the stored text plus a virtualizer
        // refresh re-filter both lists.
        builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
        {
            SearchText = value;
            OnSearchChanged();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxMenuButton>(35);
        builder.AddComponentParameter(36, "TriggerIcon", "ellipsis-vertical");
        builder.AddComponentParameter(37, "TriggerAppearance", ButtonAppearance.Ghost);
        // The menu items go in as ChildContent, built fresh on each render from the collection's
        // current kind.
        builder.AddAttribute(38, "ChildContent", RenderCollectionMenu());
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    };

    private RenderFragment RenderLayoutButton(DisplayMode mode, string titleKey, string iconClass) => builder =>
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "layout-icon-button " + (LayoutMode == mode ? "active" : null));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayout(mode)));
        builder.AddAttribute(3, "title", T(titleKey));
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", iconClass);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Smart collections get Refresh and User collections get Delete; any other kind, or a
    /// collection that is still loading, gives an empty menu.
    /// </summary>
    private RenderFragment RenderCollectionMenu() => builder =>
    {
        if (CurrentCollection?.Kind == BookCollectionKind.Smart)
            builder.AddContent(0, RenderMenuItem(T("Common.Refresh"), "arrows-rotate", EventCallback.Factory.Create(this, ManualReloadAsync)));
        if (CurrentCollection?.Kind == BookCollectionKind.User)
            builder.AddContent(1, RenderMenuItem(T("Collection.DeleteCollection"), "trash", EventCallback.Factory.Create(this, DeleteCollectionAsync)));
    };

    private static RenderFragment RenderMenuItem(string text, string icon, EventCallback onClick) => builder =>
    {
        builder.OpenComponent<SxMenuItem>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Icon", icon);
        builder.AddComponentParameter(3, "OnClick", onClick);
        builder.CloseComponent();
    };

    /// <summary>
    /// Adds a divider component at the given sequence number between menu items.
    /// </summary>
    private static void AddDivider(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenComponent<SxDivider>(sequence);
        builder.CloseComponent();
    }

    /// <summary>
    /// The checks run in a fixed order: loading spinner, then an empty message when both filtered
    /// lists are empty, which includes a search with no matches, then the list or grid.
    /// </summary>
    private RenderFragment RenderBody() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "booklist-body");
        if (!_hasLoaded)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "loading-stage");
            builder.AddMarkupContent(4, "<div class=\"loading-spinner\"></div>");
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "loading-text");
            builder.AddContent(7, T("Collection.Loading"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (FilteredBooks.Count == 0 && FilteredLocalBooks.Count == 0)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "empty-stage");
            builder.AddMarkupContent(10, "<i class=\"fa-regular fa-folder-open empty-icon\"></i>");
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "empty-text");
            builder.AddContent(13, T("Collection.NoBooks"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (LayoutMode == DisplayMode.List)
        {
            builder.AddContent(14, RenderList());
        }
        else
        {
            builder.AddContent(15, RenderGrid());
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Passes the cover path, which may be null, with fallback text to LocalBookCover; the glyph
    /// helpers build that text.
    /// </summary>
    private RenderFragment RenderCover(string? coverPath, string fallbackText) => builder =>
    {
        builder.OpenComponent<LocalBookCover>(0);
        builder.AddComponentParameter(1, "CoverImagePath", coverPath);
        builder.AddComponentParameter(2, "CssClass", "cover-img");
        builder.AddComponentParameter(3, "FallbackClass", "cover-fallback");
        builder.AddComponentParameter(4, "FallbackText", fallbackText);
        builder.CloseComponent();
    };

    /// <summary>
    /// baseClass is joined to "starred" with no separator, so callers pass it with a trailing
    /// space, as in "star-icon-btn ". Stop-propagation keeps the click from bubbling up to parent
    /// elements.
    /// </summary>
    private RenderFragment RenderStarButton(string bookId, string baseClass) => builder =>
    {
        var isFavorite = FavoriteIds.Contains(bookId);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", baseClass + (isFavorite ? "starred" : ""));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFavoriteAsync(bookId)));
        builder.AddEventStopPropagationAttribute(3, "onclick", true);
        builder.AddAttribute(4, "title", isFavorite ? T("Common.RemoveFromFavorites") : T("Common.AddToFavorites"));
        builder.OpenElement(5, "i");
        builder.AddAttribute(6, "class", (isFavorite ? "fa-solid" : "fa-regular") + " fa-star");
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// CssClass is passed only when given, so list rows keep the menu button's own default.
    /// </summary>
    private RenderFragment RenderBookMenu(CyveRel.Ebook.Core.BookRecord book, string? cssClass) => builder =>
    {
        builder.OpenComponent<SxMenuButton>(0);
        builder.AddComponentParameter(1, "TriggerIcon", "ellipsis-vertical");
        builder.AddComponentParameter(2, "TriggerAppearance", ButtonAppearance.Ghost);
        if (cssClass is not null)
            builder.AddComponentParameter(3, "CssClass", cssClass);
        builder.AddAttribute(4, "ChildContent", RenderBookMenuItems(book));
        builder.CloseComponent();
    };

    /// <summary>
    /// Item order: star toggle, add to collection, remove from this collection (User collections
    /// only), read or continue depending on whether LastOpenedAt is set, then book info.
    /// </summary>
    private RenderFragment RenderBookMenuItems(CyveRel.Ebook.Core.BookRecord book) => builder =>
    {
        builder.AddContent(0, RenderMenuItem(
            FavoriteIds.Contains(book.Id) ? T("Common.Unstar") : T("Common.Star"),
            "star",
            EventCallback.Factory.Create(this, () => ToggleFavoriteAsync(book.Id))));
        AddDivider(builder, 1);
        builder.AddContent(2, RenderMenuItem(
            T("Common.AddToCollection"),
            "folder-plus",
            EventCallback.Factory.Create(this, () => OpenCollectionPickerFor(book.Id))));
        if (CurrentCollection?.Kind == BookCollectionKind.User)
        {
            builder.AddContent(3, RenderMenuItem(
                string.Format(T("Collection.RemoveFrom"), CurrentCollection.Name),
                "xmark",
                EventCallback.Factory.Create(this, () => RemoveBookAsync(book.Id))));
        }
        AddDivider(builder, 4);
        builder.AddContent(5, RenderMenuItem(
            book.LastOpenedAt.HasValue ? T("Common.ContinueReading") : T("Common.Read"),
            "book-open",
            EventCallback.Factory.Create(this, () => ContinueAsync(book.Id))));
        AddDivider(builder, 6);
        builder.AddContent(7, RenderMenuItem(
            T("Common.BookInfo"),
            "circle-info",
            EventCallback.Factory.Create(this, () => OpenBookInfo(book.Id))));
    };

    /// <summary>
    /// Library books are virtualized with a fixed 116-pixel item height. Local books follow as
    /// plain, non-virtualized cards keyed "local-{id}" so their keys stay apart from library book
    /// ids.
    /// </summary>
    private RenderFragment RenderList() => builder =>
    {
        builder.OpenComponent<Virtualize<CyveRel.Ebook.Core.BookRecord>>(0);
        builder.AddComponentParameter(1, "ItemsProvider", new ItemsProviderDelegate<CyveRel.Ebook.Core.BookRecord>(ProvideListItems));
        builder.AddComponentParameter(2, "ItemSize", 116f);
        builder.AddComponentParameter(3, "ItemContent", new RenderFragment<CyveRel.Ebook.Core.BookRecord>(RenderListItem));
        builder.AddComponentParameter(4, "Placeholder", new RenderFragment<PlaceholderContext>(RenderListPlaceholder));
        // The captured reference lets RefreshVirtualizedAsync ask this Virtualize to re-query its
        // provider.
        builder.AddComponentReferenceCapture(5, component => _listVirtualize = (Virtualize<CyveRel.Ebook.Core.BookRecord>)component);
        builder.CloseComponent();

        foreach (var book in FilteredLocalBooks)
        {
            builder.OpenComponent<SxCard>(6);
            builder.AddAttribute(7, "ChildContent", RenderLocalListCard(book));
            builder.SetKey($"local-{book.Id}");
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Keyed by book id so diffing reuses the same card for the same book as the visible window
    /// scrolls.
    /// </summary>
    private RenderFragment RenderListItem(CyveRel.Ebook.Core.BookRecord book) => builder =>
    {
        builder.OpenComponent<SxCard>(0);
        builder.AddAttribute(1, "ChildContent", RenderListCard(book));
        builder.SetKey(book.Id);
        builder.CloseComponent();
    };

    /// <summary>
    /// Clicking the cover opens book info and clicking the title continues reading; the star and
    /// menu sit beside the text.
    /// </summary>
    private RenderFragment RenderListCard(CyveRel.Ebook.Core.BookRecord book) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "collection-list-item");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "collection-cover");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenBookInfo(book.Id)));
        builder.AddContent(5, RenderCover(GetCoverPath(book.Id), CoverGlyph(book)));
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "collection-meta");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "collection-title-link");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ContinueAsync(book.Id)));
        builder.AddContent(11, book.Title);
        builder.CloseElement();
        builder.OpenElement(12, "div");
        builder.AddContent(13, string.IsNullOrWhiteSpace(book.Author) ? T("Common.UnknownAuthor") : book.Author);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "list-item-actions");
        builder.AddContent(16, RenderStarButton(book.Id, "star-icon-btn "));
        builder.AddContent(17, RenderBookMenu(book, null));
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// Local list cards have a title that is not clickable and no star or menu. A null title falls
    /// back to the file name without its extension.
    /// </summary>
    private RenderFragment RenderLocalListCard(LocalIndexedBook book) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "collection-list-item");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "collection-cover");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLocalBookInfo(book.Id)));
        builder.AddContent(5, RenderCover(book.CoverImagePath, LocalCoverGlyph(book)));
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "collection-meta");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "collection-title-link");
        builder.AddContent(10, book.Title ?? Path.GetFileNameWithoutExtension(book.FilePath));
        builder.CloseElement();
        builder.OpenElement(11, "div");
        builder.AddContent(12, string.IsNullOrWhiteSpace(book.Author) ? T("Common.UnknownAuthor") : book.Author);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    };

    private static RenderFragment RenderListPlaceholder(PlaceholderContext context) => builder =>
        builder.AddMarkupContent(0, ListPlaceholderMarkup);

    /// <summary>
    /// Each virtualized item is a whole row of GridColumns books with a 280-pixel height. The local
    /// grid is rendered only when the search leaves some local books.
    /// </summary>
    private RenderFragment RenderGrid() => builder =>
    {
        builder.OpenComponent<Virtualize<BookRow>>(0);
        builder.AddComponentParameter(1, "ItemsProvider", new ItemsProviderDelegate<BookRow>(ProvideGridRows));
        builder.AddComponentParameter(2, "ItemSize", 280f);
        builder.AddComponentParameter(3, "ItemContent", new RenderFragment<BookRow>(RenderGridRow));
        builder.AddComponentParameter(4, "Placeholder", new RenderFragment<PlaceholderContext>(RenderGridPlaceholder));
        builder.AddComponentReferenceCapture(5, component => _gridVirtualize = (Virtualize<BookRow>)component);
        builder.CloseComponent();

        if (FilteredLocalBooks.Count > 0)
        {
            builder.OpenComponent<Virtualize<LocalBookRow>>(6);
            builder.AddComponentParameter(7, "ItemsProvider", new ItemsProviderDelegate<LocalBookRow>(ProvideLocalGridRows));
            builder.AddComponentParameter(8, "ItemSize", 280f);
            builder.AddComponentParameter(9, "ItemContent", new RenderFragment<LocalBookRow>(RenderLocalGridRow));
            builder.AddComponentParameter(10, "Placeholder", new RenderFragment<PlaceholderContext>(RenderGridPlaceholder));
            builder.AddComponentReferenceCapture(11, component => _localGridVirtualize = (Virtualize<LocalBookRow>)component);
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Every row uses the same template, so a short last row keeps the full column widths. Example:
    /// 12 books at 5 columns give rows of 5, 5 and 2, and the last two fill the first two of five
    /// tracks.
    /// </summary>
    private RenderFragment RenderGridRow(BookRow row) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ebook-grid-row");
        builder.AddAttribute(2, "style", GridTemplateStyle);
        foreach (var book in row.Items)
        {
            builder.OpenComponent<SxCard>(3);
            builder.AddAttribute(4, "ChildContent", RenderGridCard(book));
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    private RenderFragment RenderGridCard(CyveRel.Ebook.Core.BookRecord book) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ebook-grid-item");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ebook-grid-cover-wrap");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "ebook-grid-cover");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenBookInfo(book.Id)));
        builder.AddContent(7, RenderCover(GetCoverPath(book.Id), CoverGlyph(book)));
        builder.CloseElement();
        builder.OpenElement(8, "div");
        // The has-starred class is added to the overlay when the book is a favorite.
        builder.AddAttribute(9, "class", "grid-overlay-actions " + (FavoriteIds.Contains(book.Id) ? "has-starred" : ""));
        builder.AddContent(10, RenderStarButton(book.Id, "grid-action-btn "));
        builder.AddContent(11, RenderBookMenu(book, "grid-menu-overlay"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "ebook-grid-title");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ContinueAsync(book.Id)));
        builder.AddContent(15, book.Title);
        builder.CloseElement();

        builder.CloseElement();
    };

    private RenderFragment RenderLocalGridRow(LocalBookRow row) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ebook-grid-row");
        builder.AddAttribute(2, "style", GridTemplateStyle);
        foreach (var book in row.Items)
        {
            builder.OpenComponent<SxCard>(3);
            builder.AddAttribute(4, "ChildContent", RenderLocalGridCard(book));
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// For local books both the cover and the title open the local book info page.
    /// </summary>
    private RenderFragment RenderLocalGridCard(LocalIndexedBook book) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ebook-grid-item");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ebook-grid-cover-wrap");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "ebook-grid-cover");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLocalBookInfo(book.Id)));
        builder.AddContent(7, RenderCover(book.CoverImagePath, LocalCoverGlyph(book)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "ebook-grid-title");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLocalBookInfo(book.Id)));
        builder.AddContent(11, book.Title ?? Path.GetFileNameWithoutExtension(book.FilePath));
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// Draws GridColumns placeholder cards in one row; the repeated sequence number 3 is fine for
    /// content emitted inside a loop.
    /// </summary>
    private RenderFragment RenderGridPlaceholder(PlaceholderContext context) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ebook-grid-row");
        builder.AddAttribute(2, "style", GridTemplateStyle);
        for (var i = 0; i < GridColumns; i++)
            builder.AddMarkupContent(3, GridPlaceholderCardMarkup);
        builder.CloseElement();
    };

    /// <summary>
    /// VisibleChanged lets the dialog close itself and update ShowCollectionPickerDialog, and the
    /// Done footer closes it the same way.
    /// </summary>
    private RenderFragment RenderCollectionPicker() => builder =>
    {
        builder.OpenComponent<SxDialog>(0);
        builder.AddComponentParameter(1, "Title", T("Common.AddToCollection"));
        builder.AddComponentParameter(2, "Width", "400px");
        builder.AddComponentParameter(3, "Visible", ShowCollectionPickerDialog);
        builder.AddComponentParameter(4, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible => ShowCollectionPickerDialog = visible));
        builder.AddAttribute(5, "ChildContent", RenderCollectionPickerItems());
        builder.AddAttribute(6, "Footer", RenderCollectionPickerFooter());
        builder.CloseComponent();
    };

    /// <summary>
    /// One checkbox per user collection, checked when that collection's BookIds holds the target
    /// book. Each handler captures its own col from this iteration.
    /// </summary>
    private RenderFragment RenderCollectionPickerItems() => builder =>
    {
        foreach (var col in AllUserCollections)
        {
            var isInCollection = CollectionPickerBookId != null && col.BookIds.Contains(CollectionPickerBookId);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "collection-pick-item");
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", "collection-check-label");
            builder.OpenElement(4, "input");
            builder.AddAttribute(5, "type", "checkbox");
            builder.AddAttribute(6, "checked", isInCollection);
            builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => ToggleCollectionFromPickerAsync(CollectionPickerBookId, col.Id, (bool)e.Value!)));
            builder.CloseElement();
            builder.OpenElement(8, "span");
            builder.AddContent(9, col.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    };

    private RenderFragment RenderCollectionPickerFooter() => builder =>
    {
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowCollectionPickerDialog = false));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, T("Common.Done"))));
        builder.CloseComponent();
    };

    /// <summary>
    /// Each record holds one grid row of books; the arrays produced by Chunk satisfy IReadOnlyList.
    /// </summary>
    private sealed record BookRow(IReadOnlyList<CyveRel.Ebook.Core.BookRecord> Items);
    private sealed record LocalBookRow(IReadOnlyList<LocalIndexedBook> Items);

    private enum DisplayMode
    {
        List,
        Grid
    }

    /// <summary>
    /// Returns a slice of the filtered list along with its full length so Virtualize can size the
    /// scroll area. Example: with 50 books, StartIndex 20 and Count 10 return books 20 to 29 and a
    /// total of 50.
    /// </summary>
    private async ValueTask<ItemsProviderResult<CyveRel.Ebook.Core.BookRecord>> ProvideListItems(ItemsProviderRequest request)
    {
        var items = FilteredBooks;
        var total = items.Count;
        return await ValueTask.FromResult(new ItemsProviderResult<CyveRel.Ebook.Core.BookRecord>(
            items.Skip(request.StartIndex).Take(request.Count).ToList(), total));
    }

    /// <summary>
    /// Rows are rebuilt from the filtered list on every request, and the total counts rows, not
    /// books. Example: 23 books at 5 columns give 5 rows, four full and one with 3 books.
    /// </summary>
    private async ValueTask<ItemsProviderResult<BookRow>> ProvideGridRows(ItemsProviderRequest request)
    {
        var rows = FilteredBooks
            .Chunk(GridColumns)
            .Select(chunk => new BookRow(chunk))
            .ToList();
        var total = rows.Count;
        return await ValueTask.FromResult(new ItemsProviderResult<BookRow>(
            rows.Skip(request.StartIndex).Take(request.Count).ToList(), total));
    }

    private async ValueTask<ItemsProviderResult<LocalBookRow>> ProvideLocalGridRows(ItemsProviderRequest request)
    {
        var rows = FilteredLocalBooks
            .Chunk(GridColumns)
            .Select(chunk => new LocalBookRow(chunk))
            .ToList();
        var total = rows.Count;
        return await ValueTask.FromResult(new ItemsProviderResult<LocalBookRow>(
            rows.Skip(request.StartIndex).Take(request.Count).ToList(), total));
    }

    /// <summary>
    /// Runs on the renderer's context and refreshes only the virtualizers of the current layout. A
    /// reference that is still null is skipped, and StateHasChanged still runs so the rest of the
    /// page updates.
    /// </summary>
    private async Task RefreshVirtualizedAsync()
    {
        await InvokeAsync(async () =>
        {
            if (LayoutMode == DisplayMode.List && _listVirtualize != null)
                await _listVirtualize.RefreshDataAsync();
            else if (LayoutMode == DisplayMode.Grid)
            {
                if (_gridVirtualize != null) await _gridVirtualize.RefreshDataAsync();
                if (_localGridVirtualize != null) await _localGridVirtualize.RefreshDataAsync();
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Makes the fallback cover text from a title split on spaces only. Examples: "War and Peace"
    /// gives "WA", "dune" gives "DU", "x" gives "X", and a blank title gives "BK".
    /// </summary>
    private static string CoverGlyph(CyveRel.Ebook.Core.BookRecord book)
    {
        var title = book.Title;
        if (string.IsNullOrWhiteSpace(title)) return "BK";
        var words = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 1)
            return words[0].Length < 2
                ? words[0].ToUpperInvariant()
                : words[0][..2].ToUpperInvariant();

        return string.Concat(words.Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    /// <summary>
    /// Same rules as CoverGlyph, but a null title falls back to the file name without its extension
    /// first.
    /// </summary>
    private static string LocalCoverGlyph(LocalIndexedBook book)
    {
        var title = book.Title ?? Path.GetFileNameWithoutExtension(book.FilePath);
        if (string.IsNullOrWhiteSpace(title)) return "BK";
        var words = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 1)
            return words[0].Length < 2
                ? words[0].ToUpperInvariant()
                : words[0][..2].ToUpperInvariant();

        return string.Concat(words.Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    /// <summary>
    /// Locked because ExtractCoversAsync writes to the map from a background task.
    /// </summary>
    private string? GetCoverPath(string bookId)
    {
        lock (_coverPaths) return _coverPaths.GetValueOrDefault(bookId);
    }

    /// <summary>
    /// Ensures the cover cache folder exists, then resolves each book in turn. A missing file gives
    /// null, a cached cover found by hash is reused, and anything else is extracted into the cache.
    /// A book that fails is stored as null so rendering moves on to the next one.
    /// </summary>
    private async Task ExtractCoversAsync()
    {
        var cacheDir = AppDataPaths.CombineUser("my-library-covers");
        Directory.CreateDirectory(cacheDir);

        foreach (var book in Books)
        {
            // Books already in the map are skipped, including null entries, so a failed cover is
            // not retried until the map is cleared on the next parameter update.
            lock (_coverPaths) { if (_coverPaths.ContainsKey(book.Id)) continue; }
            if (string.IsNullOrWhiteSpace(book.FilePath) || !File.Exists(book.FilePath))
            {
                lock (_coverPaths) _coverPaths[book.Id] = null;
                continue;
            }

            try
            {
                // The hash of file path plus cover href names the cached cover, so the same book
                // reuses its file across visits.
                var hash = CoverExtractionService.ComputeCoverHash(book.FilePath, book.CoverHref);
                var cached = CoverExtractionService.FindCachedCover(cacheDir, hash);
                if (cached is not null)
                {
                    lock (_coverPaths) _coverPaths[book.Id] = cached;
                    continue;
                }

                var result = await CoverExtractionService.ExtractCoverAsync(
                    book.FilePath, book.CoverHref, cacheDir, hash,
                    book.Title, book.Id);
                lock (_coverPaths) _coverPaths[book.Id] = result;
            }
            catch
            {
                lock (_coverPaths) _coverPaths[book.Id] = null;
            }
        }
    }

    private async Task LoadAllUserCollectionsAsync()
    {
        try
        {
            var all = await CollectionService.ListCollectionsAsync();
            AllUserCollections = all.Where(c => c.Kind == BookCollectionKind.User).ToList();
        }
        catch
        {
            AllUserCollections = new List<BookCollection>();
        }
    }

    /// <summary>
    /// Records the target book and then opens the dialog; the EventCallback that called this
    /// triggers the re-render.
    /// </summary>
    private void OpenCollectionPickerFor(string bookId)
    {
        CollectionPickerBookId = bookId;
        ShowCollectionPickerDialog = true;
    }

    /// <summary>
    /// Saves the change through the service, then patches the local copy with a record
    /// with-expression so the checkbox matches without refetching. If the changed collection is the
    /// one on screen, the page's books are reloaded with the current load token.
    /// </summary>
    private async Task ToggleCollectionFromPickerAsync(string bookId, string collectionId, bool isChecked)
    {
        if (isChecked)
        {
            await CollectionService.AddBookToCollectionAsync(collectionId, bookId);
        }
        else
        {
            await CollectionService.RemoveBookFromCollectionAsync(collectionId, bookId);
        }
        AllUserCollections = AllUserCollections.Select(c =>
            c.Id == collectionId
                ? c with { BookIds = isChecked ? c.BookIds.Append(bookId).ToList() : c.BookIds.Where(id => id != bookId).ToList() }
                : c).ToList();
        if (collectionId == CollectionId)
        {
            await ReloadAsync(_loadCts.Token);
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Runs once per component instance, unlike OnParametersSet, so the handler is attached exactly
    /// once and Dispose removes it.
    /// </summary>
    protected override void OnInitialized()
    {
        Locale.Changed += HandleLocaleChanged;
    }

    /// <summary>
    /// The event can fire outside the renderer's context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void HandleLocaleChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Looks the key up for the locale's current culture name on each call, so a re-render after a
    /// locale change shows the new language.
    /// </summary>
    private string T(string key) =>
        AppTranslations.Get(Locale.CultureName, key);

    /// <summary>
    /// Cancels any pending load, detaches the locale handler and asks JS to stop observing without
    /// awaiting, ignoring any failure. It then disposes the .NET reference so JS can no longer call
    /// back into this instance.
    /// </summary>
    public void Dispose()
    {
        _loadCts.Cancel();
        _loadCts.Dispose();
        Locale.Changed -= HandleLocaleChanged;
        try { _ = JS.InvokeVoidAsync("cyverelLayout.unobserveWidth", ".booklist-body"); }
        catch { /* ignore disposal errors */ }
        _selfRef?.Dispose();
    }
}
