/*
 * Browses a catalog of Gutenberg books by node, shows them in a virtualized list or grid, installs
 * them into the local library and opens installed ones in the reader or book-info page. The "node"
 * query value picks the catalog node, and OnParametersSet starts the load for it. Loading fills
 * Books, and reconciling then matches those books against the library to fill _installedBookMap.
 * Every view reads from FilteredBooks through the two items providers, so changes to Books, the
 * search text or the column count only show after RefreshVirtualizedAsync runs. Column count comes
 * from a JavaScript width observer registered after first render and removed in Dispose.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using NextUI.Blazor.Components;
using NextUI.Blazor.Services;
using CyveRel.Services;
using GutenbergBook = CyveRel.Services.Ebook.GutenbergBook;
using GutenbergCatalogNode = CyveRel.Services.Ebook.GutenbergCatalogNode;
using GutenbergCatalogSnapshot = CyveRel.Services.Ebook.GutenbergCatalogSnapshot;
using GutenbergInstallResult = CyveRel.Services.Ebook.GutenbergInstallResult;
using IGutenbergCatalogService = CyveRel.Services.Ebook.IGutenbergCatalogService;
using IEbookLibraryService = CyveRel.Services.Ebook.IEbookLibraryService;

namespace CyveRel.Components.Pages;

[Route("/gutenberg")]
public class Gutenberg : ComponentBase, IDisposable
{
    /// <summary>
    /// Chooses which virtualizer BuildRenderTree creates, and is stored per node through
    /// LayoutStore.
    /// </summary>
    private enum DisplayMode
    {
        List,
        Grid
    }

    /// <summary>
    /// Catalog node used when the query string has no "node" value.
    /// </summary>
    private static readonly string DefaultNodeId = "top-7d";

    /// <summary>
    /// One grid row holding up to GridColumns books, so the grid virtualizer can treat each row as
    /// a fixed-height item.
    /// </summary>
    private sealed record BookRow(IReadOnlyList<GutenbergBook> Items);

    [Parameter]
    [SupplyParameterFromQuery(Name = "node")]
    public string? Node { get; set; }

    [Inject]
    private IReaderNavigationService ReaderNav { get; set; } = null!;

    private string SearchText { get; set; } = string.Empty;
    private List<GutenbergBook> Books { get; set; } = new();
    private string? StatusMessage { get; set; }
    private GutenbergCatalogSnapshot Catalog { get; set; } = GutenbergCatalogSnapshot.Empty;
    /// <summary>
    /// Maps a Gutenberg id to the library book id it was installed as. Entries are only added,
    /// never removed, so a book stays marked as installed until the component is recreated.
    /// </summary>
    private readonly Dictionary<int, string> _installedBookMap = new();
    /// <summary>
    /// Gutenberg ids whose install is still running. This blocks a second install of the same book
    /// and drives the spinner and disabled state.
    /// </summary>
    private readonly HashSet<int> _installingIds = new();
    /// <summary>
    /// Ids that finished installing less than 1.5 s ago. These show a check mark before they move
    /// into _installedBookMap.
    /// </summary>
    private readonly HashSet<int> _justInstalledIds = new();
    /// <summary>
    /// Set by the component reference capture in BuildRenderTree. It stays null until the list
    /// virtualizer has rendered once.
    /// </summary>
    private Virtualize<GutenbergBook>? _listVirtualize;
    private Virtualize<BookRow>? _gridVirtualize;
    private string? SelectedNodeId { get; set; }
    private DisplayMode LayoutMode { get; set; } = DisplayMode.List;
    private bool IsFetching { get; set; }
    private string FetchProgress { get; set; } = string.Empty;
    private string? ToastMessage { get; set; }
    private string GridTemplateStyle => $"grid-template-columns: repeat({GridColumns}, minmax(0, 1fr));";
    /// <summary>
    /// Handle JavaScript uses to call OnGridHostWidthChanged. It is created on first render and
    /// disposed in Dispose.
    /// </summary>
    private DotNetObjectReference<Gutenberg>? _selfRef;
    /// <summary>
    /// Belongs to the most recent book fetch. Starting a new fetch or disposing cancels the
    /// previous one.
    /// </summary>
    private CancellationTokenSource? _fetchCts;
    // Tracks which node's books have been loaded so we only reload when the
    // node actually changes, not on every re-render.
    private string? _loadedNodeId;

    // Grid column count reported by the responsive observer. Starts at 5
    // and is corrected after first render and on every resize.
    private int GridColumns { get; set; } = 5;

    // Row height passed to the grid virtualizer.
    private const int GridRowItemSizePx = 280;

    /// <summary>
    /// Recomputed on every access, including by both item providers and the header count. With no
    /// search text it returns Books itself. Otherwise it returns a new list of books whose title,
    /// author or language contains the text, ignoring case. A null author or language never
    /// matches.
    /// </summary>
    private List<GutenbergBook> FilteredBooks
    {
        get
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                return Books;
            }

            return Books
                .Where(x =>
                    x.Title.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    (x.Author?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (x.Language?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false))
                .ToList();
        }
    }

    /// <summary>
    /// Looks up the text for the locale's current culture on each call, so a re-render after a
    /// locale change picks up new strings.
    /// </summary>
    private string T(string key) => AppTranslations.Get(Locale.CultureName, key);

    /// <summary>
    /// Locale.Changed may fire outside the renderer's context, so the re-render is queued through
    /// InvokeAsync.
    /// </summary>
    private void HandleLocaleChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Read once when the component is created from the thread's UI culture, for example "de-DE".
    /// It does not follow later Locale changes, and the localized title and author lookups use it
    /// as an exact key.
    /// </summary>
    private string CurrentLanguageCode { get; } = CultureInfo.CurrentUICulture.Name;

    [Inject]
    private NextUI.Core.ILocaleState Locale { get; set; } = null!;

    /// <summary>
    /// Blazor waits for this task before it calls OnParametersSet, so the catalog is already loaded
    /// when the first node lookup runs. Subscribing here is paired with unsubscribing in Dispose.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Locale.Changed += HandleLocaleChanged;
        Catalog = await GutenbergService.GetCatalogAsync();
        FavoriteIds = await FavoriteStore.GetFavoritesAsync();
        // NOTE: we intentionally do NOT load books here. Loading starts in
        // OnParametersSet so the node is already resolved from the query
        // string before the first fetch fires.
        await LoadUserCollectionsAsync();
    }

    /// <summary>
    /// Library book ids marked as favorite. The whole set is replaced after each toggle, not edited
    /// in place.
    /// </summary>
    private IReadOnlySet<string> FavoriteIds { get; set; } = new HashSet<string>();
    private List<CyveRel.Services.Ebook.BookCollection> UserCollections { get; set; } = new();

    [Inject]
    private CyveRel.Services.Ebook.ICollectionService CollectionService { get; set; } = null!;

    [Inject]
    private CyveRel.Services.Ebook.IFavoriteStore FavoriteStore { get; set; } = null!;

    [Inject]
    private CyveRel.Services.LayoutModeStore LayoutStore { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private INavStackService NavStack { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IEbookLibraryService LibraryService { get; set; } = null!;

    [Inject]
    private IGutenbergCatalogService GutenbergService { get; set; } = null!;


    /// <summary>
    /// The task from LoadAndReconcileAsync is not awaited. This method returns at once and the page
    /// renders while loading continues, and the load triggers its own re-renders through
    /// StateHasChanged and RefreshVirtualizedAsync.
    /// </summary>
    protected override void OnParametersSet()
    {
        // OnParametersSet fires after query-string parameters have been bound,
        // so Node is correct here.
        LoadAndReconcileAsync();
    }

    /// <summary>
    /// Reconciling has to come after loading, because it only checks the books now in Books against
    /// the library.
    /// </summary>
    private async Task LoadAndReconcileAsync()
    {
        await LoadBooksForCurrentNodeAsync();
        await ReconcileInstalledMapAsync();
    }

    /// <summary>
    /// The JavaScript observer and column measurement need the rendered ".book-list" element, so
    /// they run only once, after the first render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        _selfRef = DotNetObjectReference.Create(this);
        // Asks the cyverelLayout script to watch the width of ".book-list" and to call
        // OnGridHostWidthChanged by name through _selfRef.
        await JS.InvokeVoidAsync("cyverelLayout.observeWidth", ".book-list", _selfRef, nameof(OnGridHostWidthChanged));
        await UpdateGridColumnsAsync();
    }

    /// <summary>
    /// Gets an initial column count from the script. Values below 1 become 1. The virtualizer is
    /// refreshed only when the count really changes, and any JavaScript failure leaves GridColumns
    /// as it was.
    /// </summary>
    private async Task UpdateGridColumnsAsync()
    {
        try
        {
            const int gridMaxColumns = 10;
            const double gridMinItemWidthRatio = 0.75;

            var computed = await JS.InvokeAsync<int>("cyverelLayout.getGridColumns", ".book-list", gridMaxColumns, gridMinItemWidthRatio);
            computed = Math.Max(1, computed);
            if (computed == GridColumns)
            {
                return;
            }

            GridColumns = computed;
            await RefreshVirtualizedAsync();
        }
        catch
        {
            // Keep the default columns if observer is unavailable.
        }
    }

    /// <summary>
    /// Called from JavaScript on resize. Width changes are ignored in list mode or when the width
    /// is zero or less. In that case the count is corrected the next time SetLayout switches to
    /// grid.
    /// </summary>
    [JSInvokable]
    public async Task OnGridHostWidthChanged(double width)
    {
        if (LayoutMode != DisplayMode.Grid || width <= 0)
        {
            return;
        }

        // Derive column count directly from the measured container width.
        // This is immediate — no round-trip JS query on every resize tick.
        var computed = Math.Max(1, (int)Math.Floor(width / 160d));
        // Example: a width of 900 gives 900 / 160 = 5.625, which floors to 5 columns. A width of
        // 100 floors to 0, and Math.Max raises it to 1.
        if (computed == GridColumns)
        {
            return;
        }

        GridColumns = computed;
        await RefreshVirtualizedAsync();
    }

    // forceRefresh=true is passed by the Reload and Rebuild Catalog menu items
    // so the "already loaded" fast-path is skipped and the service refetches.
    private async Task LoadBooksForCurrentNodeAsync(bool forceRefresh = false)
    {
        // A requested node that is not in the catalog, compared ignoring case, is replaced by the
        // first node that has a parent. If no such node exists, the page shows no books and no
        // selection.
        string? requestedNode = string.IsNullOrWhiteSpace(Node) ? DefaultNodeId : Node;
        var nodeExists = Catalog.Nodes.Any(node => string.Equals(node.Id, requestedNode, StringComparison.OrdinalIgnoreCase));

        if (!nodeExists)
        {
            requestedNode = Catalog.Nodes.FirstOrDefault(node => node.ParentId is not null)?.Id;
        }

        if (string.IsNullOrWhiteSpace(requestedNode))
        {
            Books = new List<GutenbergBook>();
            SelectedNodeId = null;
            return;
        }

        // Skip re-fetch if this node was already loaded (e.g. user navigated away
        // and came back). forceRefresh bypasses this so the Reload button works.
        if (string.Equals(_loadedNodeId, requestedNode, StringComparison.OrdinalIgnoreCase)
            && !forceRefresh && Books.Count > 0)
        {
            SelectedNodeId = requestedNode;
            return;
        }

        // Cancel any in-flight fetch before starting a new one
        _fetchCts?.Cancel();
        // Cancelling before disposing lets the earlier GetBooksByNodeAsync call end with
        // OperationCanceledException, which it handles by returning quietly.
        _fetchCts?.Dispose();
        _fetchCts = new CancellationTokenSource();
        var ct = _fetchCts.Token;

        SelectedNodeId = requestedNode;
        // Each node has its own layout key, for example "gutenberg:fiction", so the list or grid
        // choice is remembered per node.
        var layoutKey = $"gutenberg:{requestedNode}";
        LayoutMode = LayoutStore.GetMode(layoutKey) == CyveRel.Services.ViewLayoutMode.Grid
            ? DisplayMode.Grid
            : DisplayMode.List;

        // Show indeterminate progress bar and switch layout IMMEDIATELY
        IsFetching = true;
        FetchProgress = T("Gutenberg.Loading");
        // Renders the progress bar right away, before the first await, because this method may run
        // from OnParametersSet without anyone awaiting it.
        StateHasChanged();
        try
        {
            // Each progress message is applied on the renderer and re-rendered.
            var progress = new Progress<string>(msg =>
                InvokeAsync(() => { FetchProgress = msg; StateHasChanged(); }));

            var loaded = await GutenbergService.GetBooksByNodeAsync(requestedNode, forceRefresh, ct, progress);
            // _loadedNodeId is set only after a successful load. After an error, the previous
            // Books and _loadedNodeId stay as they were, and only StatusMessage changes.
            Books = loaded.ToList();
            _loadedNodeId = requestedNode;
            StatusMessage = $"Loaded {Books.Count} books from node '{requestedNode}'.";
        }
        catch (OperationCanceledException)
        {
            // User navigated away — silent exit
            return;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error loading node '{requestedNode}': {ex.Message}";
        }
        finally
        {
            // Runs on success, error and cancellation alike. The spinner is therefore always
            // removed, even though the cancellation path returns before the virtualizer refresh.
            IsFetching = false;
            FetchProgress = string.Empty;
        }

        await RefreshVirtualizedAsync();
    }

    // Reload menu item — refetches the catalog and the current node's books.
    private async Task RefreshAsync()
    {
        Catalog = await GutenbergService.GetCatalogAsync(forceRefresh: true);
        await LoadBooksForCurrentNodeAsync(forceRefresh: true);
        await ReconcileInstalledMapAsync();
        StatusMessage = $"Catalog refreshed at {DateTimeOffset.Now:t}.";
        await RefreshVirtualizedAsync();
    }

    // "Rebuild Catalog" menu item — rebuilds the catalog, then reloads the
    // current node's books.
    private async Task ForceRefreshAsync()
    {
        // Same order as RefreshAsync: catalog first, so node resolution in the load sees the
        // rebuilt node list, then books, then installed state.
        Catalog = await GutenbergService.RefreshCatalogAsync();
        await LoadBooksForCurrentNodeAsync(forceRefresh: true);
        await ReconcileInstalledMapAsync();
        StatusMessage = $"Forced refresh completed at {DateTimeOffset.Now:t}.";
        await RefreshVirtualizedAsync();
    }

    /// <summary>
    /// Installs one book, guarded by _installingIds so repeated clicks on the same book do nothing
    /// while one install runs. The failure path does not call StateHasChanged. When it is started
    /// from a click, the event callback re-renders after the task ends.
    /// </summary>
    private async Task InstallAsync(GutenbergBook book)
    {
        if (_installingIds.Contains(book.GutenbergId))
            return;

        // Adding the id before the first render here makes the button show the spinner and become
        // disabled at once.
        _installingIds.Add(book.GutenbergId);
        StateHasChanged();

        var result = await GutenbergService.InstallBookAsync(book);

        _installingIds.Remove(book.GutenbergId);

        if (result.Success && result.Book is not null)
        {
            // Swap the spinner for a brief check, then transition to the
            // "In Library" menu button after 1.5 s so the user sees feedback.
            _justInstalledIds.Add(book.GutenbergId);
            StatusMessage = $"Installed: {book.Title}";
            StateHasChanged();
            // The delayed switch runs on the thread pool, and its state changes are sent back
            // through InvokeAsync. InstallAsync itself returns before the 1.5 s delay has passed.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1500);
                await InvokeAsync(() =>
                {
                    _justInstalledIds.Remove(book.GutenbergId);
                    // Writing the map entry here, not earlier, keeps the check mark from
                    // RenderInstallButton visible until the install button is replaced by the star
                    // and menu controls.
                    _installedBookMap[book.GutenbergId] = result.Book.Id;
                    StateHasChanged();
                });
            });
        }
        else
        {
            StatusMessage = $"Install failed: {result.Message}";
        }
    }

    /// <summary>
    /// Cover click: navigate to BookInfo if already installed, otherwise install + show toast.
    /// </summary>
    private async Task OnCoverClickAsync(GutenbergBook book)
    {
        // If the book is already known as installed, no library query is made and navigation
        // happens at once.
        if (_installedBookMap.TryGetValue(book.GutenbergId, out var bookId))
        {
            NavStack.NavigateTo($"/book-info/{bookId}", false, false);
            return;
        }

        // Re-check in case it was installed by another mechanism
        await ReconcileInstalledMapAsync();
        if (_installedBookMap.TryGetValue(book.GutenbergId, out bookId))
        {
            NavStack.NavigateTo($"/book-info/{bookId}", false, false);
            return;
        }

        await InstallWithToastAsync(book);
    }

    /// <summary>
    /// Title click: open reader directly if already installed, otherwise install + show toast.
    /// </summary>
    private async Task OnTitleClickAsync(GutenbergBook book)
    {
        if (_installedBookMap.TryGetValue(book.GutenbergId, out var bookId))
        {
            await ReaderNav.OpenAtChapterAsync(bookId, chapterIndex: 0);
            return;
        }

        await ReconcileInstalledMapAsync();
        if (_installedBookMap.TryGetValue(book.GutenbergId, out bookId))
        {
            await ReaderNav.OpenAtChapterAsync(bookId, chapterIndex: 0);
            return;
        }

        await InstallWithToastAsync(book);
    }

    /// <summary>
    /// Install a book with toast feedback. Used by both cover and title click
    /// when the book has not been installed yet.
    /// </summary>
    private async Task InstallWithToastAsync(GutenbergBook book)
    {
        // Books without an EPUB link are never passed to InstallAsync. Only the localized notice
        // is shown.
        if (string.IsNullOrWhiteSpace(book.EpubDownloadUrl))
        {
            ToastMessage = T("Gutenberg.NoEpubForBook");
            StateHasChanged();
            ClearToastAsync();
            return;
        }

        ToastMessage = $"Downloading: {book.Title}...";
        StateHasChanged();

        await InstallAsync(book);

        // The map entry is written only after InstallAsync's 1.5 s delay, so right after a success
        // the else branch is taken. StatusMessage then already holds "Installed: {title}". After a
        // failure it holds "Install failed: ..." text.
        if (_installedBookMap.ContainsKey(book.GutenbergId))
        {
            ToastMessage = $"Installed: {book.Title}";
        }
        else
        {
            ToastMessage = StatusMessage;
        }

        StateHasChanged();
         ClearToastAsync();
    }

    /// <summary>
    /// Waits 2.5 s, then clears the toast on the renderer.
    /// </summary>
    private async Task ClearToastAsync()
    {
        await Task.Delay(2500);
        await InvokeAsync(() => { ToastMessage = null; StateHasChanged(); });
    }

    /// <summary>
    /// Loads all library books and checks each book on the current page against them. Only matches
    /// are written to _installedBookMap.
    /// </summary>
    private async Task ReconcileInstalledMapAsync()
    {
        var existing = await LibraryService.ListBooksAsync();
        // ToDictionary throws if two books in Books share a GutenbergId. Building it also means
        // each id is checked only once.
        var existingMap = Books.ToDictionary(x => x.GutenbergId, x => x);
        foreach (var pair in existingMap)
        {
            // A library book counts as this Gutenberg book when its Identifier contains
            // "/ebooks/{id}" not followed by another digit, or its FilePath contains "-{id}.epub".
            // For id 1342 the patterns are "/ebooks/1342" and "-1342.epub".
            var match = existing.FirstOrDefault(book =>
                Regex.IsMatch(book.Identifier ?? string.Empty, $@"/ebooks/{pair.Key}(?!\d)", RegexOptions.IgnoreCase)
                || book.FilePath.Contains($"-{pair.Key}.epub", StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                _installedBookMap[pair.Key] = match.Id;
            }
        }
    }

    /// <summary>
    /// Search only has to re-query the active virtualizer, because FilteredBooks is computed fresh
    /// on every item request.
    /// </summary>
    private void OnSearchChanged()
    {
        RefreshVirtualizedAsync();
    }

    /// <summary>
    /// Switches the layout, and saves it for the node when one is selected. With no selected node
    /// the choice lasts only until the next load.
    /// </summary>
    private void SetLayout(DisplayMode mode)
    {
        LayoutMode = mode;
        if (!string.IsNullOrWhiteSpace(SelectedNodeId))
        {
            var key = $"gutenberg:{SelectedNodeId}";
            LayoutStore.SetMode(key, mode == DisplayMode.Grid
                ? CyveRel.Services.ViewLayoutMode.Grid
                : CyveRel.Services.ViewLayoutMode.List);
        }

        RefreshVirtualizedAsync();
        // Grid mode measures columns again, because resize callbacks were ignored while the list
        // was shown.
        if (mode == DisplayMode.Grid)
        {
            UpdateGridColumnsAsync();
        }
    }

    /// <summary>
    /// Builds the medium cover image path from the Gutenberg id, which appears twice. For id 1342
    /// it contains "/epub/1342/pg1342.cover.medium.jpg".
    /// </summary>
    private static string CoverUrl(GutenbergBook book) =>
        $"https://www.gutenberg.org/cache/epub/{book.GutenbergId}/pg{book.GutenbergId}.cover.medium.jpg";

    /// <summary>
    /// Fallback text shown behind the cover image. Examples: a blank title gives "BK", "Ulysses"
    /// gives "UL", "A" gives "A", and "Moby Dick" gives "MD" from the first letters of the first
    /// two words.
    /// </summary>
    private static string CoverGlyph(GutenbergBook book)
    {
        if (string.IsNullOrWhiteSpace(book.Title))
        {
            return "BK";
        }

        var parts = book.Title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1)
        {
            return parts[0].Length < 2 ? parts[0].ToUpperInvariant() : parts[0][..2].ToUpperInvariant();
        }

        return string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    /// <summary>
    /// Uses the localized title only when the table has a non-blank entry for the exact culture
    /// name. Otherwise it falls back to Title.
    /// </summary>
    private string ResolveLocalizedTitle(GutenbergBook book)
    {
        if (book.LocalizedTitle?.Values is not null &&
            book.LocalizedTitle.Values.TryGetValue(CurrentLanguageCode, out var localized) &&
            !string.IsNullOrWhiteSpace(localized))
        {
            return localized;
        }

        return book.Title;
    }

    private string ResolveLocalizedAuthor(GutenbergBook book)
    {
        // A blank Author always shows the translated "unknown author" text, even if
        // LocalizedAuthor has an entry.
        if (string.IsNullOrWhiteSpace(book.Author))
        {
            return T("Common.UnknownAuthor");
        }

        if (book.LocalizedAuthor?.Values is not null &&
            book.LocalizedAuthor.Values.TryGetValue(CurrentLanguageCode, out var localized) &&
            !string.IsNullOrWhiteSpace(localized))
        {
            return localized;
        }

        return book.Author;
    }

    /// <summary>
    /// The virtualizer asks for a window by StartIndex and Count. For example, with 40 filtered
    /// books, StartIndex 30 and Count 20 return books 30 to 39 with a total of 40.
    /// </summary>
    private async ValueTask<ItemsProviderResult<GutenbergBook>> ProvideListItems(ItemsProviderRequest request)
    {
        var items = FilteredBooks;
        var total = items.Count;
        return await ValueTask.FromResult(new ItemsProviderResult<GutenbergBook>(
            items.Skip(request.StartIndex).Take(request.Count).ToList(), total));
    }

    /// <summary>
    /// Splits the filtered books into rows of GridColumns before applying the window. For example,
    /// 23 books at 5 columns give 5 rows, and the last row holds 3 books. The virtualizer's indexes
    /// and total count rows, not books.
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

    /// <summary>
    /// Only the virtualizer for the current layout is refreshed, and only after it has been
    /// captured by a render. StateHasChanged still runs so the header count and the empty-state
    /// card are updated.
    /// </summary>
    private async Task RefreshVirtualizedAsync()
    {
        await InvokeAsync(async () =>
        {
            if (LayoutMode == DisplayMode.List && _listVirtualize is not null)
            {
                await _listVirtualize.RefreshDataAsync();
            }
            else if (LayoutMode == DisplayMode.Grid && _gridVirtualize is not null)
            {
                await _gridVirtualize.RefreshDataAsync();
            }

            StateHasChanged();
        });
    }

    /// <summary>
    /// Reloads the full favorite set after toggling, so star icons and menu labels match what the
    /// store holds.
    /// </summary>
    private async Task ToggleFavoriteAsync(string bookId)
    {
        await FavoriteStore.ToggleFavoriteAsync(bookId);
        FavoriteIds = await FavoriteStore.GetFavoritesAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Keeps only collections of the User kind for the picker. Any failure loading them leaves an
    /// empty list, so the dialog shows no choices.
    /// </summary>
    private async Task LoadUserCollectionsAsync()
    {
        try
        {
            var all = await CollectionService.ListCollectionsAsync();
            UserCollections = all.Where(c => c.Kind == CyveRel.Services.Ebook.BookCollectionKind.User).ToList();
        }
        catch
        {
            UserCollections = new();
        }
    }

    private string? CollectionPickerBookId { get; set; }
    private bool ShowCollectionPickerDialog { get; set; }

    /// <summary>
    /// Remembers which library book the dialog is for. The checkboxes read their checked state from
    /// this id.
    /// </summary>
    private void OpenCollectionPickerFor(string bookId)
    {
        CollectionPickerBookId = bookId;
        ShowCollectionPickerDialog = true;
    }

    /// <summary>
    /// The picker is only opened through OpenCollectionPickerFor, which sets the book id. Reloading
    /// the collections afterwards makes the checked states match what storage holds.
    /// </summary>
    private async Task ToggleCollectionFromPickerAsync(string? bookId, string collectionId, bool isChecked)
    {
        if (isChecked)
        {
            await CollectionService.AddBookToCollectionAsync(collectionId, bookId!);
        }
        else
        {
            await CollectionService.RemoveBookFromCollectionAsync(collectionId, bookId!);
        }

        await LoadUserCollectionsAsync();
    }

    private async Task ContinueReadingAsync(string bookId)
    {
        await ReaderNav.OpenAtLastPositionAsync(bookId);
    }

    /// <summary>
    /// Builds the page title, a header, the book area and the toast, with the collection dialog
    /// placed after the page div. The sequence numbers are fixed per branch, so the list and grid
    /// virtualizers are never confused with each other between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", T("Gutenberg.Title"));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "gutenberg-page");
        builder.AddContent(4, RenderHeader());

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "gutenberg-body");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "book-list");

        // The empty card is hidden while a fetch runs, so a page that is still loading shows the
        // progress bar instead of "no results".
        if (FilteredBooks.Count == 0 && !IsFetching)
        {
            builder.OpenComponent<SxCard>(9);
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(0, "p");
                card.AddContent(1, T("Gutenberg.NoResults"));
                card.CloseElement();
            }));
            builder.CloseComponent();
        }
        else if (LayoutMode == DisplayMode.List)
        {
            // List rows are given a fixed height of 116 px, which the virtualizer uses to work out
            // which items are in view.
            builder.OpenComponent<Virtualize<GutenbergBook>>(11);
            builder.AddComponentParameter(12, "ItemsProvider", new ItemsProviderDelegate<GutenbergBook>(ProvideListItems));
            builder.AddComponentParameter(13, "ItemSize", 116f);
            builder.AddComponentParameter(14, "ChildContent", (RenderFragment<GutenbergBook>)RenderListItem);
            builder.AddComponentReferenceCapture(15, component => _listVirtualize = (Virtualize<GutenbergBook>)component);
            builder.CloseComponent();
        }
        else
        {
            // Rebuilt with the current GridColumns on each render. The row height comes from
            // GridRowItemSizePx.
            builder.OpenComponent<Virtualize<BookRow>>(16);
            builder.AddComponentParameter(17, "ItemsProvider", new ItemsProviderDelegate<BookRow>(ProvideGridRows));
            builder.AddComponentParameter(18, "ItemSize", (float)GridRowItemSizePx);
            builder.AddComponentParameter(19, "ChildContent", (RenderFragment<BookRow>)RenderGridRow);
            builder.AddComponentReferenceCapture(20, component => _gridVirtualize = (Virtualize<BookRow>)component);
            builder.CloseComponent();
        }

        if (IsFetching)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "fetch-progress");
            builder.AddMarkupContent(23, "<span class=\"fetch-spinner\"></span>\n");
            builder.OpenElement(24, "span");
            builder.AddContent(25, FetchProgress);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // The toast sits inside the page div but outside the body, so it shows whether the list is
        // empty or full.
        if (ToastMessage is not null)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "gutenberg-toast");
            builder.AddContent(28, ToastMessage);
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.AddContent(29, RenderCollectionPicker());
    }

    /// <summary>
    /// Header with the title, the total count of filtered books plus any status message, the layout
    /// toggles, the search box and the Reload and Rebuild Catalog menu.
    /// </summary>
    private RenderFragment RenderHeader() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "booklist-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "booklist-header-row");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "booklist-title-group");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, T("Gutenberg.Title"));
        builder.CloseElement();
        builder.OpenElement(8, "p");
        builder.AddContent(9, "Total: ");
        builder.AddContent(10, FilteredBooks.Count);
        builder.AddContent(11, !string.IsNullOrWhiteSpace(StatusMessage) ? " | " + StatusMessage : "");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "booklist-controls");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "layout-toggle-group");
        builder.OpenElement(16, "button");
        // When the button is not active the class becomes "layout-icon-button " with a trailing
        // space, because null is joined as an empty string.
        builder.AddAttribute(17, "class", "layout-icon-button " + (LayoutMode == DisplayMode.List ? "active" : null));
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayout(DisplayMode.List)));
        builder.AddAttribute(19, "title", T("Common.ListMode"));
        builder.AddMarkupContent(20, "<span class=\"layout-icon-list\"></span>");
        builder.CloseElement();
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "layout-icon-button " + (LayoutMode == DisplayMode.Grid ? "active" : null));
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayout(DisplayMode.Grid)));
        builder.AddAttribute(24, "title", T("Common.GridMode"));
        builder.AddMarkupContent(25, "<span class=\"layout-icon-grid\"></span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<SxSearch>(26);
        builder.AddComponentParameter(27, "Placeholder", T("Gutenberg.SearchPlaceholder"));
        builder.AddComponentParameter(28, "Value", SearchText);
        // Search text is stored first so that the refresh started by OnSearchChanged filters with
        // the new value.
        builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
        {
            SearchText = value;
            OnSearchChanged();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxMenuButton>(30);
        builder.AddComponentParameter(31, "TriggerIcon", "ellipsis-vertical");
        builder.AddComponentParameter(32, "TriggerAppearance", ButtonAppearance.Subtle);
        builder.AddComponentParameter(33, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<SxMenuItem>(0);
            menu.AddComponentParameter(1, "Text", T("Gutenberg.Reload"));
            menu.AddComponentParameter(2, "Icon", "arrows-rotate");
            menu.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, RefreshAsync));
            menu.CloseComponent();
            menu.OpenComponent<SxMenuItem>(4);
            menu.AddComponentParameter(5, "Text", T("Gutenberg.RebuildCatalog"));
            menu.AddComponentParameter(6, "Icon", "database");
            menu.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create(this, ForceRefreshAsync));
            menu.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// One list card: clickable cover, title that opens the reader, author and metadata, and either
    /// favorite and menu controls for installed books or an install button.
    /// </summary>
    private RenderFragment RenderListItem(GutenbergBook book) => builder =>
    {
        builder.OpenComponent<SxCard>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(0, "div");
            card.AddAttribute(1, "class", "my-library-list-item");
            card.AddContent(2, RenderCover(book, "my-library-cover"));

            card.OpenElement(3, "div");
            card.AddAttribute(4, "class", "my-library-meta");
            card.OpenElement(5, "div");
            card.AddAttribute(6, "class", "ebook-title-link");
            card.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTitleClickAsync(book)));
            card.AddAttribute(8, "style", "cursor:pointer");
            card.AddContent(9, ResolveLocalizedTitle(book));
            card.CloseElement();
            card.OpenElement(10, "div");
            card.AddContent(11, ResolveLocalizedAuthor(book));
            card.CloseElement();
            card.OpenElement(12, "div");
            card.AddContent(13, T("Gutenberg.Source"));
            card.AddContent(14, ": ");
            card.AddContent(15, book.Source);
            card.AddContent(16, " | ");
            card.AddContent(17, T("Gutenberg.Language"));
            card.AddContent(18, ": ");
            card.AddContent(19, book.Language ?? "n/a");
            card.AddContent(20, " | ");
            card.AddContent(21, T("Gutenberg.Downloads"));
            card.AddContent(22, ": ");
            card.AddContent(23, book.DownloadCount);
            card.CloseElement();
            card.CloseElement();

            card.OpenElement(24, "div");
            card.AddAttribute(25, "class", "list-item-actions");
            // Installed state is read from _installedBookMap at render time. The switch from
            // install button to star and menu happens only when that map gains the id.
            if (_installedBookMap.TryGetValue(book.GutenbergId, out var listBookId))
            {
                card.AddContent(26, RenderStarButton(listBookId, "star-icon-btn "));
                card.AddContent(27, RenderBookMenu(listBookId, null));
            }
            else
            {
                card.AddContent(28, RenderInstallButton(book, "install-icon-btn", stopPropagation: false));
            }
            card.CloseElement();

            card.CloseElement();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// One grid row of book cards laid out with the current column template. Each card stacks
    /// action buttons over the cover wrapper.
    /// </summary>
    private RenderFragment RenderGridRow(BookRow row) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ebook-grid-row");
        builder.AddAttribute(2, "style", GridTemplateStyle);
        foreach (var book in row.Items)
        {
            builder.OpenComponent<SxCard>(3);
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(0, "div");
                card.AddAttribute(1, "class", "ebook-grid-item");
                card.OpenElement(2, "div");
                card.AddAttribute(3, "class", "ebook-grid-cover-wrap");
                card.AddContent(4, RenderCover(book, "ebook-grid-cover"));
                if (_installedBookMap.TryGetValue(book.GutenbergId, out var gridBookId))
                {
                    card.OpenElement(5, "div");
                    // "has-starred" is added to the overlay when the book is a favorite.
                    card.AddAttribute(6, "class", "grid-overlay-actions " + (FavoriteIds.Contains(gridBookId) ? "has-starred" : ""));
                    card.AddContent(7, RenderStarButton(gridBookId, "grid-action-btn "));
                    card.AddContent(8, RenderBookMenu(gridBookId, "grid-menu-overlay"));
                    card.CloseElement();
                }
                else
                {
                    // Unlike the list item, the grid install button stops its click from
                    // propagating to the elements around it.
                    card.AddContent(9, RenderInstallButton(book, "install-icon-btn grid-install", stopPropagation: true));
                }
                card.CloseElement();

                card.OpenElement(10, "div");
                card.AddAttribute(11, "class", "ebook-grid-title");
                card.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTitleClickAsync(book)));
                card.AddAttribute(13, "style", "cursor:pointer");
                card.AddContent(14, ResolveLocalizedTitle(book));
                card.CloseElement();
                card.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Cover container whose click goes to OnCoverClickAsync. Its image loads lazily, and onerror
    /// makes a failed image fully transparent, leaving the cover-glyph span that follows it.
    /// </summary>
    private RenderFragment RenderCover(GutenbergBook book, string cssClass) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCoverClickAsync(book)));
        builder.OpenElement(3, "img");
        builder.AddAttribute(4, "class", "cover-img");
        builder.AddAttribute(5, "src", CoverUrl(book));
        builder.AddAttribute(6, "loading", "lazy");
        builder.AddAttribute(7, "onerror", "this.style.opacity='0'");
        builder.AddAttribute(8, "alt");
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "cover-glyph");
        builder.AddContent(11, CoverGlyph(book));
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Favorite toggle whose click does not propagate to enclosing elements such as the cover. The
    /// style class, icon weight and tooltip all follow the current favorite state.
    /// </summary>
    private RenderFragment RenderStarButton(string bookId, string cssPrefix) => builder =>
    {
        var isFavorite = FavoriteIds.Contains(bookId);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssPrefix + (isFavorite ? "starred" : ""));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFavoriteAsync(bookId)));
        builder.AddEventStopPropagationAttribute(3, "onclick", true);
        builder.AddAttribute(4, "title", isFavorite ? T("Common.RemoveFromFavorites") : T("Common.AddToFavorites"));
        builder.OpenElement(5, "i");
        builder.AddAttribute(6, "class", (isFavorite ? "fa-solid" : "fa-regular") + " fa-star");
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Per-book menu for installed books: star or unstar, add to collection, read from the last
    /// position, and book info. It is only called with a library book id from _installedBookMap.
    /// </summary>
    private RenderFragment RenderBookMenu(string bookId, string? cssClass) => builder =>
    {
        builder.OpenComponent<SxMenuButton>(0);
        builder.AddComponentParameter(1, "TriggerIcon", "ellipsis-vertical");
        builder.AddComponentParameter(2, "TriggerAppearance", ButtonAppearance.Subtle);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(3, "CssClass", cssClass);
        }
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<SxMenuItem>(0);
            menu.AddComponentParameter(1, "Text", FavoriteIds.Contains(bookId) ? T("Common.Unstar") : T("Common.Star"));
            menu.AddComponentParameter(2, "Icon", "star");
            menu.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, () => ToggleFavoriteAsync(bookId)));
            menu.CloseComponent();
            menu.OpenComponent<SxDivider>(4);
            menu.CloseComponent();
            menu.OpenComponent<SxMenuItem>(5);
            menu.AddComponentParameter(6, "Text", T("Common.AddToCollection"));
            menu.AddComponentParameter(7, "Icon", "folder-plus");
            menu.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create(this, () => OpenCollectionPickerFor(bookId)));
            menu.CloseComponent();
            menu.OpenComponent<SxDivider>(9);
            menu.CloseComponent();
            menu.OpenComponent<SxMenuItem>(10);
            menu.AddComponentParameter(11, "Text", T("Common.Read"));
            menu.AddComponentParameter(12, "Icon", "book-open");
            menu.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create(this, () => ContinueReadingAsync(bookId)));
            menu.CloseComponent();
            menu.OpenComponent<SxDivider>(14);
            menu.CloseComponent();
            menu.OpenComponent<SxMenuItem>(15);
            menu.AddComponentParameter(16, "Text", T("Common.BookInfo"));
            menu.AddComponentParameter(17, "Icon", "circle-info");
            menu.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create(this, () => NavStack.NavigateTo("/book-info/" + bookId, false, false)));
            menu.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Install button, disabled when there is no EPUB link or an install for this id is running. It
    /// shows a spinner while installing, a check mark for 1.5 s after success, and a download icon
    /// otherwise.
    /// </summary>
    private RenderFragment RenderInstallButton(GutenbergBook book, string cssClass, bool stopPropagation) => builder =>
    {
        var noEpub = string.IsNullOrWhiteSpace(book.EpubDownloadUrl);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "title", noEpub ? T("Gutenberg.NoEpub") : T("Gutenberg.Install"));
        builder.AddAttribute(3, "disabled", noEpub || _installingIds.Contains(book.GutenbergId));
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InstallAsync(book)));
        if (stopPropagation)
        {
            builder.AddEventStopPropagationAttribute(5, "onclick", true);
        }

        if (_installingIds.Contains(book.GutenbergId))
        {
            builder.AddMarkupContent(6, "<span class=\"install-spinner\"></span>");
        }
        else if (_justInstalledIds.Contains(book.GutenbergId))
        {
            builder.AddMarkupContent(7, "<span class=\"install-check\">✓</span>");
        }
        else
        {
            builder.AddMarkupContent(8, "<svg class=\"install-dl-icon\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M8 2v8M4 7l4 4 4-4M3 14h10\"></path></svg>");
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Collection dialog with one checkbox per user collection. Each change is saved at once
    /// through ToggleCollectionFromPickerAsync, and the Done button only hides the dialog.
    /// </summary>
    private RenderFragment RenderCollectionPicker() => builder =>
    {
        builder.OpenComponent<SxDialog>(0);
        builder.AddComponentParameter(1, "Title", T("Common.AddToCollection"));
        builder.AddComponentParameter(2, "Width", "400px");
        builder.AddComponentParameter(3, "Visible", ShowCollectionPickerDialog);
        builder.AddComponentParameter(4, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { ShowCollectionPickerDialog = value; }));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
        {
            foreach (var col in UserCollections)
            {
                // No checkbox is shown as checked when no book has been chosen for the picker.
                var isChecked = CollectionPickerBookId != null && col.BookIds.Contains(CollectionPickerBookId);
                content.OpenElement(0, "div");
                content.AddAttribute(1, "class", "collection-pick-item");
                content.OpenElement(2, "label");
                content.AddAttribute(3, "class", "collection-check-label");
                content.OpenElement(4, "input");
                content.AddAttribute(5, "type", "checkbox");
                content.AddAttribute(6, "checked", isChecked);
                content.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => ToggleCollectionFromPickerAsync(CollectionPickerBookId, col.Id, (bool)e.Value!)));
                content.CloseElement();
                content.OpenElement(8, "span");
                content.AddContent(9, col.Name);
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }
        }));
        builder.AddComponentParameter(6, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(0);
            footer.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowCollectionPickerDialog = false; }));
            footer.AddComponentParameter(2, "ChildContent", (RenderFragment)(label => label.AddContent(0, T("Common.Done"))));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Unsubscribes from locale changes, cancels any running fetch and asks JavaScript to stop
    /// watching ".book-list". Exceptions thrown while starting that call are ignored. Disposing
    /// _selfRef last means JavaScript can no longer reach OnGridHostWidthChanged.
    /// </summary>
    public void Dispose()
    {
        Locale.Changed -= HandleLocaleChanged;
        _fetchCts?.Cancel();
        _fetchCts?.Dispose();
        try { JS.InvokeVoidAsync("cyverelLayout.unobserveWidth", ".book-list"); } catch { }
        _selfRef?.Dispose();
    }

}
