/*
 * Shows the books in one library section that share an author, publisher, language or subject
 * taken from the route, as a virtualized list or grid with a debounced search box. The section
 * comes from the current URL: the my-library section reads from IEbookLibraryService, and the
 * others read from ILocalLibraryService filtered by format category. Four items providers feed
 * four Virtualize components; all of them call RefreshCountIfNeeded first, so one cached total
 * serves list and grid alike. Parameter changes, search edits, layout switches and column-count
 * changes mark the data stale and call RefreshAllVirtualizeAsync. A JavaScript width observer
 * reports the stage width, which sets how many books go in each grid row.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using NextUI.Blazor.Components;
using NextUI.Blazor.Services;
using NextUI.Core;
using CyveRel.Ebook.Core;
using CyveRel.Services;
using CyveRel.Services.Ebook;
using CyveRel.Services.LocalLibrary;
using System.Linq;
using NxReader.Core.Services;

namespace CyveRel.Components.Pages;

/// <summary>
/// Dimension and Value come from the URL, but Section is read from the full URI, so this route
/// always resolves to the ebook-library section.
/// </summary>
[Route("/ebook-library/browse/{Dimension}/{Value}")]
public class BrowseBooks : ComponentBase, IDisposable
{
    /// <summary>
    /// Attribute name added with no value to every element this component renders, including the
    /// markup literals below, so that scoped stylesheet rules match them; it must equal the
    /// attribute written inside those literals.
    /// </summary>
    private const string CssScope = "b-jgpchsy3dq";

    [Inject] private IReaderNavigationService ReaderNav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ILocaleState Locale { get; set; } = default!;
    [Inject] private LayoutModeStore LayoutStore { get; set; } = default!;
    [Inject] private INavStackService NavStack { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Serves only the my-library section, while LocalLibrary serves doc-library and ebook-library.
    /// </summary>
    [Inject] private IEbookLibraryService EbookLibrary { get; set; } = default!;
    [Inject] private ILocalLibraryService LocalLibrary { get; set; } = default!;

    /// <summary>
    /// Matched case-insensitively by ParsedDimension, and any unknown value falls back to Author.
    /// </summary>
    [Parameter] public string Dimension { get; set; } = "author";
    [Parameter] public string Value { get; set; } = "";

    // Total item count, recomputed by RefreshCountIfNeeded.
    private int TotalCount { get; set; }
    /// <summary>
    /// Raw text from the search box; providers trim it and treat blank text as no filter.
    /// </summary>
    private string SearchText { get; set; } = string.Empty;
    /// <summary>
    /// Set whenever the filter, search or parameters change, and cleared only by a count that
    /// completes without being cancelled.
    /// </summary>
    private bool _needsCountRefresh = true;
    /// <summary>
    /// False until the first count for the current parameters lands, which keeps the "no books"
    /// card hidden while the first load is still in progress.
    /// </summary>
    private bool _hasLoaded;
    /// <summary>
    /// Books per grid row, 5 until the first measurement; both the grid paging arithmetic and the
    /// row CSS use it, so changing it must be followed by a refresh.
    /// </summary>
    private int GridColumns { get; set; } = 5;
    /// <summary>
    /// One source per pending search debounce; each keystroke cancels and replaces it so only the
    /// last edit triggers a reload.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Handed to the JavaScript width observer so it can call OnGridHostWidthChanged; released in
    /// Dispose.
    /// </summary>
    private DotNetObjectReference<BrowseBooks>? _selfRef;
    private ViewLayoutMode LayoutMode { get; set; }

    /// <summary>
    /// Captured through AddVirtualize when each Virtualize is rendered; a null reference means that
    /// Virtualize has not been rendered yet and so has nothing to refresh.
    /// </summary>
    private Virtualize<BookRecord>? _myLibListVirtualize;
    private Virtualize<GridRow<BookRecord>>? _myLibGridVirtualize;
    private Virtualize<LocalIndexedBook>? _localListVirtualize;
    private Virtualize<GridRow<LocalIndexedBook>>? _localGridVirtualize;

    /// <summary>
    /// One grid row of up to GridColumns books; the grid Virtualize pages through these rows
    /// instead of single books.
    /// </summary>
    private sealed record GridRow<T>(IReadOnlyList<T> Items);

    /// <summary>
    /// The route value percent-decoded, e.g. "Science%20Fiction" becomes "Science Fiction"; a null
    /// Value gives "".
    /// </summary>
    private string DecodedValue => Uri.UnescapeDataString(Value ?? "");

    /// <summary>
    /// e.g. "Subject" gives Subject, and "genre" or null gives Author.
    /// </summary>
    private BrowseDimension ParsedDimension => Dimension?.ToLowerInvariant() switch
    {
        "author"    => BrowseDimension.Author,
        "publisher" => BrowseDimension.Publisher,
        "language"  => BrowseDimension.Language,
        "subject"   => BrowseDimension.Subject,
        _           => BrowseDimension.Author,
    };

    /// <summary>
    /// Translated heading for the dimension, used in the page title and in the h1.
    /// </summary>
    private string DimensionLabel => ParsedDimension switch
    {
        BrowseDimension.Author    => T("Browse.Author"),
        BrowseDimension.Publisher => T("Browse.Publisher"),
        BrowseDimension.Language  => T("Browse.Language"),
        BrowseDimension.Subject   => T("Browse.Subject"),
        _                         => T("Browse.Author"),
    };

    /// <summary>
    /// Derived from the URI prefix on each read, so it follows navigation without needing any
    /// stored state.
    /// </summary>
    private string Section
    {
        get
        {
            var rel = Navigation.ToBaseRelativePath(Navigation.Uri);
            // e.g. "doc-library/browse/author/x" gives "doc-library"; any other prefix, including
            // "ebook-library/browse/...", gives "ebook-library".
            var normalized = rel.StartsWith("my-library", StringComparison.OrdinalIgnoreCase)
                ? "my-library"
                : rel.StartsWith("doc-library", StringComparison.OrdinalIgnoreCase) ? "doc-library" : "ebook-library";
            return normalized;
        }
    }

    // ---- Lifecycle --------------------------------------------------------

    protected override void OnParametersSet()
    {
        // A new dimension or value starts with an empty search box.
        SearchText = string.Empty;
        // Reads back the layout stored under the same key that SetLayout writes.
        LayoutMode = LayoutStore.GetMode("browse-books");
        _needsCountRefresh = true;
        // Hides the empty-state card until the count for the new parameters has landed.
        _hasLoaded = false;
        // Param change (Dimension or Value) — refresh all virtualize refs.
        if (_myLibListVirtualize is not null || _myLibGridVirtualize is not null ||
            _localListVirtualize is not null || _localGridVirtualize is not null)
        {
            // Non-null references mean the component was reused with new route values; the
            // Virtualize components would otherwise keep showing the old group's rows, so they are
            // reloaded on the component's dispatcher.
            _ = InvokeAsync(async () =>
            {
                StateHasChanged();
                await RefreshAllVirtualizeAsync();
            });
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The observed stage element exists only after the first render, so the observer and the
        // measurement are set up here, once.
        if (firstRender)
        {
            _selfRef = DotNetObjectReference.Create(this);
            // Passes the method name so the script can call back OnGridHostWidthChanged through
            // the reference whenever the stage width changes.
            await JS.InvokeVoidAsync("cyverelLayout.observeWidth", ".ebook-virtual-stage", _selfRef, nameof(OnGridHostWidthChanged));
            await UpdateGridColumnsAsync();
        }
    }

    private async Task UpdateGridColumnsAsync()
    {
        try
        {
            var columns = await JS.InvokeAsync<int>("cyverelLayout.getGridColumns", ".ebook-virtual-stage", 10, 0.75);
            // Clamps to at least 1, because a zero column count would divide by zero in the grid
            // providers.
            columns = Math.Max(1, columns);
            // An unchanged count needs no reload; otherwise the providers are re-queried so that
            // row paging uses the new width.
            if (columns == GridColumns) return;
            GridColumns = columns;
            await RefreshAllVirtualizeAsync();
        }
        catch
        {
            // Keep the existing responsive default if the browser/layout measurement is unavailable.
        }
    }

    [JSInvokable]
    public async Task OnGridHostWidthChanged(double width)
    {
        // Ignored in list mode and for zero or negative widths, e.g. while the stage is hidden.
        if (LayoutMode != ViewLayoutMode.Grid || width <= 0) return;
        // One column per 160 pixels, rounded down, minimum 1: e.g. 830 wide gives floor(5.19) = 5
        // columns, and 100 wide gives 1.
        var columns = Math.Max(1, (int)Math.Floor(width / 160));
        if (columns == GridColumns) return;
        GridColumns = columns;
        await RefreshAllVirtualizeAsync();
    }

    /// <summary>Lazily recompute <see cref="TotalCount"/> once per parameter change.
    /// Cached across list-mode and grid-mode providers since both share the same
    /// dimension/value/search filter.</summary>
    private async Task<int> RefreshCountIfNeeded(string? search, CancellationToken cancellationToken)
    {
        // TotalCount is current only once a count has landed; a provider call that arrives while
        // a count is in flight counts too, rather than reporting no books.
        if (!_needsCountRefresh && _hasLoaded)
            return TotalCount;

        // Takes the filter inputs from the current URL and route values before running the count
        // on another thread.
        var dim = ParsedDimension;
        var val = DecodedValue;
        var section = Section;
        // doc-library counts document formats, ebook-library counts ebook formats, and my-library
        // passes null because its service takes no format filter.
        var formats = section == "doc-library"
            ? LocalBookFormatCategories.DocumentFormats
            : section == "my-library"
                ? null
                : (IReadOnlyList<LocalBookFormat>)LocalBookFormatCategories.EbookFormats;
        // Runs the count off the rendering thread; the two local branches make the same call and
        // differ only in the formats chosen above.
        var count = await Task.Run(async () => section switch
        {
            "my-library"  => await EbookLibrary.CountBooksByGroupAsync(dim, val, search),
            "doc-library" => await LocalLibrary.CountBooksByGroupAsync(dim, val, search, formats),
            _             => await LocalLibrary.CountBooksByGroupAsync(dim, val, search, formats),
        });
        // A load Virtualize has cancelled for a newer one leaves the count to that one.
        if (cancellationToken.IsCancellationRequested)
            return count;
        // Caches the total so that later page requests from either layout skip the count.
        _needsCountRefresh = false;
        TotalCount = count;
        _hasLoaded = true;
        // Redraws the header total and, when the count is 0, swaps the Virtualize for the "no
        // books" card.
        await InvokeAsync(StateHasChanged);
        return count;
    }

    // ---- Providers (param-bound so they re-invoke on dimension/value/search change) ----

    private async ValueTask<ItemsProviderResult<BookRecord>> ProvideMyLibListItems(ItemsProviderRequest request)
    {
        // Blank or whitespace text means no filter; otherwise leading and trailing spaces are
        // trimmed.
        var search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim();
        // The count comes first because Virtualize needs a total with each page, and this call
        // also fills the cache.
        var totalCount = await RefreshCountIfNeeded(search, request.CancellationToken);
        var dim = ParsedDimension;
        var val = DecodedValue;
        // Virtualize indexes single books in list mode, so StartIndex and Count pass through
        // unchanged.
        var items = await Task.Run(() => EbookLibrary.ListBooksByGroupAsync(dim, val, search, request.Count, request.StartIndex));
        return new ItemsProviderResult<BookRecord>(items, totalCount);
    }

    private async ValueTask<ItemsProviderResult<GridRow<BookRecord>>> ProvideMyLibGridRows(ItemsProviderRequest request)
    {
        var search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim();
        var totalCount = await RefreshCountIfNeeded(search, request.CancellationToken);
        var dim = ParsedDimension;
        var val = DecodedValue;

        // Virtualize counts rows here, so the book range is the row range times GridColumns: e.g.
        // StartIndex 4, Count 3 with 5 columns fetches 15 books starting at book 20.
        var startItem = request.StartIndex * GridColumns;
        var countItems = request.Count * GridColumns;
        var rows = await Task.Run(() => EbookLibrary.ListBooksByGroupAsync(dim, val, search, countItems, startItem));
        var grouped = ChunkIntoRows(rows, GridColumns);
        // Rounds up so a partly filled last row still counts: e.g. 12 books in 5 columns gives (12
        // + 4) / 5 = 3 rows.
        var totalRows = (totalCount + GridColumns - 1) / GridColumns;
        return new ItemsProviderResult<GridRow<BookRecord>>(grouped, totalRows);
    }

    private async ValueTask<ItemsProviderResult<LocalIndexedBook>> ProvideLocalListItems(ItemsProviderRequest request)
    {
        var search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim();
        var totalCount = await RefreshCountIfNeeded(search, request.CancellationToken);
        var dim = ParsedDimension;
        var val = DecodedValue;
        var section = Section;
        // Only doc-library and ebook-library reach the local providers, so every other section
        // maps to ebook formats.
        var formats = section == "doc-library"
            ? LocalBookFormatCategories.DocumentFormats
            : LocalBookFormatCategories.EbookFormats;
        // List paging for the local library; arguments follow the same order as in the grid call
        // below, formats before count and start.
        var items = await Task.Run(() => LocalLibrary.ListBooksByGroupAsync(dim, val, search, formats, request.Count, request.StartIndex));
        return new ItemsProviderResult<LocalIndexedBook>(items, totalCount);
    }

    private async ValueTask<ItemsProviderResult<GridRow<LocalIndexedBook>>> ProvideLocalGridRows(ItemsProviderRequest request)
    {
        var search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim();
        var totalCount = await RefreshCountIfNeeded(search, request.CancellationToken);
        var dim = ParsedDimension;
        var val = DecodedValue;
        var section = Section;
        var formats = section == "doc-library"
            ? LocalBookFormatCategories.DocumentFormats
            : LocalBookFormatCategories.EbookFormats;

        // Same row-to-book paging as the my-library grid, e.g. rows 2 to 3 with 4 columns fetch 8
        // books starting at book 8.
        var startItem = request.StartIndex * GridColumns;
        var countItems = request.Count * GridColumns;
        var rows = await Task.Run(() => LocalLibrary.ListBooksByGroupAsync(dim, val, search, formats, countItems, startItem));
        var grouped = ChunkIntoRows(rows, GridColumns);
        var totalRows = (totalCount + GridColumns - 1) / GridColumns;
        return new ItemsProviderResult<GridRow<LocalIndexedBook>>(grouped, totalRows);
    }

    // ---- Handlers ---------------------------------------------------------

    private void OnSearchChanged()
    {
        // Cancelling the previous source stops its pending delay, so rapid typing restarts the
        // wait instead of stacking reloads.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;

        // Runs in the background so the input handler returns at once; cancellation surfaces as an
        // OperationCanceledException that is caught below.
        _ = Task.Run(async () =>
        {
            try
            {
                // Waits 180 ms of quiet typing before reloading.
                await Task.Delay(180, token);
                if (token.IsCancellationRequested) return;
                // Marks the count stale before the refresh so the providers recount with the new
                // search text.
                _needsCountRefresh = true;
                // Refreshing touches the components, so it is marshalled back onto the component's
                // dispatcher.
                await InvokeAsync(async () =>
                {
                    await RefreshAllVirtualizeAsync();
                });
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    private async Task RefreshAllVirtualizeAsync()
    {
        // Refreshes every Virtualize captured so far, in this fixed order, waiting for each one
        // before starting the next.
        if (_myLibListVirtualize is not null) await _myLibListVirtualize.RefreshDataAsync();
        if (_myLibGridVirtualize is not null) await _myLibGridVirtualize.RefreshDataAsync();
        if (_localListVirtualize is not null) await _localListVirtualize.RefreshDataAsync();
        if (_localGridVirtualize is not null) await _localGridVirtualize.RefreshDataAsync();
        // RefreshDataAsync does not redraw the list, so the page draws the rows it now holds.
        StateHasChanged();
    }

    private void SetLayout(ViewLayoutMode mode)
    {
        // Stores the choice under the key that OnParametersSet reads back, so the next visit
        // starts in this mode.
        LayoutMode = mode;
        LayoutStore.SetMode("browse-books", mode);
        // Not awaited; the click handler's own render swaps in the other layout's Virtualize,
        // which then loads by itself.
        _ = RefreshAllVirtualizeAsync();
    }

    private async Task OpenLocalBookReaderAsync(int localBookId)
    {
        // Asks the local library for an identifier the reader accepts; when it returns null the
        // click does nothing.
        var readableId = await LocalLibrary.EnsureReadableBookIdAsync(localBookId);
        if (readableId is not null)
            Navigation.NavigateTo(ReaderRouteHelper.BuildRoute("ebook", readableId, 0));
    }

    // ---- Render fragments & helpers --------------------------------------

    private static string CoverGlyph(string? title)
    {
        // Blank or missing titles get a fixed two-letter glyph.
        if (string.IsNullOrWhiteSpace(title)) return "Bo";
        // Splits on spaces only, dropping empty runs, so "War  and Peace" gives three words.
        var words = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // One word gives its first two letters, or the whole word if it is shorter: "Dune" gives
        // "DU" and "X" gives "X".
        if (words.Length == 1)
            return words[0].Length < 2 ? words[0].ToUpperInvariant() : words[0][..2].ToUpperInvariant();
        // Several words give the first letters of the first two words: "War and Peace" gives "WA".
        return string.Concat(words.Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    private static IReadOnlyList<GridRow<T>> ChunkIntoRows<T>(IReadOnlyList<T> items, int columns)
    {
        var rows = new List<GridRow<T>>();
        // Slices the list into rows of at most columns items, in order: 12 items in 5 columns give
        // rows of 5, 5 and 2; an empty list gives no rows.
        for (var i = 0; i < items.Count; i += columns)
        {
            rows.Add(new GridRow<T>(items.Skip(i).Take(columns).ToList()));
        }
        return rows;
    }

    /// <summary>
    /// Looks up a translation for the current culture on each call, so a locale change only needs a
    /// redraw.
    /// </summary>
    private string T(string key) => AppTranslations.Get(Locale.CultureName, key);
    /// <summary>
    /// Subscribes here and unsubscribes in Dispose, so each subscription has a matching removal.
    /// </summary>
    protected override void OnInitialized() => Locale.Changed += HandleLocaleChanged;
    /// <summary>
    /// The locale event may fire outside the component's dispatcher, so the redraw is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void HandleLocaleChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribes from the locale event, stops a pending search debounce, stops the width
    /// observer and releases the reference it holds.
    /// </summary>
    public void Dispose()
    {
        Locale.Changed -= HandleLocaleChanged;
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        // Not awaited; the try swallows a synchronous throw so that the reference below is still
        // released.
        try { _ = JS.InvokeVoidAsync("cyverelLayout.unobserveWidth", ".ebook-virtual-stage"); } catch { }
        _selfRef?.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Page title uses the same "label: value" text as the h1.
        __builder.OpenComponent<SxPageTitle>(0);
        __builder.AddComponentParameter(1, "Title", DimensionLabel + ": " + DecodedValue);
        __builder.CloseComponent();

        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "browse-books-page");
        __builder.AddAttribute(5, CssScope);

        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "booklist-header");
        __builder.AddAttribute(8, CssScope);
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "booklist-header-row");
        __builder.AddAttribute(11, CssScope);

        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "booklist-title-group");
        __builder.AddAttribute(14, CssScope);
        __builder.OpenElement(15, "h1");
        __builder.AddAttribute(16, CssScope);
        __builder.AddContent(17, DimensionLabel);
        __builder.AddContent(18, ": ");
        __builder.AddContent(19, DecodedValue);
        __builder.CloseElement();
        __builder.OpenElement(21, "p");
        __builder.AddAttribute(22, CssScope);
        // The total reads TotalCount, which shows 0 until RefreshCountIfNeeded has stored a count
        // and redrawn.
        __builder.AddContent(23, T("Common.Total"));
        __builder.AddContent(24, " ");
        __builder.AddContent(25, TotalCount);
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "booklist-controls");
        __builder.AddAttribute(29, CssScope);
        __builder.OpenElement(30, "div");
        __builder.AddAttribute(31, "class", "layout-toggle-group");
        __builder.AddAttribute(32, CssScope);
        __builder.OpenElement(33, "button");
        // Marks the list button active only in list mode; in the other mode the class keeps a
        // trailing space.
        __builder.AddAttribute(34, "class", "layout-icon-button " + (LayoutMode == ViewLayoutMode.List ? "active" : null));
        __builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayout(ViewLayoutMode.List)));
        __builder.AddAttribute(36, "title", T("Common.ListMode"));
        __builder.AddAttribute(37, CssScope);
        __builder.AddMarkupContent(38, "<span class=\"layout-icon-list\" b-jgpchsy3dq></span>");
        __builder.CloseElement();
        __builder.OpenElement(40, "button");
        __builder.AddAttribute(41, "class", "layout-icon-button " + (LayoutMode == ViewLayoutMode.Grid ? "active" : null));
        __builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayout(ViewLayoutMode.Grid)));
        __builder.AddAttribute(43, "title", T("Common.GridMode"));
        __builder.AddAttribute(44, CssScope);
        __builder.AddMarkupContent(45, "<span class=\"layout-icon-grid\" b-jgpchsy3dq></span>");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenComponent<SxSearch>(47);
        __builder.AddComponentParameter(48, "Placeholder", T("Common.SearchPlaceholder"));
        __builder.AddComponentParameter(49, "Value", SearchText);
        // Stores the new text first, because the debounced reload reads SearchText when it runs.
        __builder.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
        {
            SearchText = value;
            OnSearchChanged();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(52, "div");
        // The width observer and the column measurement find this element by its class name, so
        // renaming the class breaks grid sizing.
        __builder.AddAttribute(53, "class", "ebook-virtual-stage");
        __builder.AddAttribute(54, CssScope);
        // Only a finished zero count shows the card; before the first count lands, the Virtualize
        // renders with its placeholders.
        if (_hasLoaded && TotalCount == 0)
        {
            __builder.OpenComponent<SxCard>(55);
            __builder.AddAttribute(56, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(57, "p");
                __builder2.AddAttribute(58, CssScope);
                __builder2.AddContent(59, T("Browse.NoBooksFound"));
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }
        else if (Section == "my-library")
        {
            if (LayoutMode == ViewLayoutMode.List)
            {
                // 116 is the estimated height of a list item and 280 that of a grid row, used by
                // Virtualize to size its scroll area.
                AddVirtualize<BookRecord>(__builder, 60, ProvideMyLibListItems, 116f, MyLibListItem,
                    _ => SkeletonListItem, v => _myLibListVirtualize = v);
            }
            else
            {
                AddVirtualize<GridRow<BookRecord>>(__builder, 94, ProvideMyLibGridRows, 280f, MyLibGridRow,
                    _ => SkeletonGridRow, v => _myLibGridVirtualize = v);
            }
        }
        else if (LayoutMode == ViewLayoutMode.List)
        {
            // The capture lambda stores the rendered instance so RefreshAllVirtualizeAsync can
            // reach it.
            AddVirtualize<LocalIndexedBook>(__builder, 129, ProvideLocalListItems, 116f, LocalListItem,
                _ => SkeletonListItem, v => _localListVirtualize = v);
        }
        else
        {
            AddVirtualize<GridRow<LocalIndexedBook>>(__builder, 163, ProvideLocalGridRows, 280f, LocalGridRow,
                _ => SkeletonGridRow, v => _localGridVirtualize = v);
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Adds one Virtualize using six consecutive sequence numbers starting at sequence, so the base
    /// numbers passed in must sit at least six apart.
    /// </summary>
    private static void AddVirtualize<TItem>(RenderTreeBuilder builder, int sequence, ItemsProviderDelegate<TItem> itemsProvider,
        float itemSize, RenderFragment<TItem> itemContent, RenderFragment<PlaceholderContext> placeholder,
        Action<Virtualize<TItem>> capture)
    {
        builder.OpenComponent<Virtualize<TItem>>(sequence);
        builder.AddComponentParameter(sequence + 1, "ItemsProvider", itemsProvider);
        builder.AddComponentParameter(sequence + 2, "ItemSize", itemSize);
        builder.AddComponentParameter(sequence + 3, "ItemContent", itemContent);
        builder.AddComponentParameter(sequence + 4, "Placeholder", placeholder);
        // Runs when the component instance is attached and hands it to the caller's field setter.
        builder.AddComponentReferenceCapture(sequence + 5, component => capture((Virtualize<TItem>)component));
        builder.CloseComponent();
    }

    private RenderFragment MyLibListItem(BookRecord book) => __builder2 =>
    {
        __builder2.OpenComponent<SxCard>(64);
        __builder2.AddAttribute(65, "ChildContent", (RenderFragment)(__builder3 =>
        {
            __builder3.OpenElement(66, "div");
            __builder3.AddAttribute(67, "class", "ebook-list-item");
            __builder3.AddAttribute(68, CssScope);
            __builder3.OpenElement(69, "button");
            __builder3.AddAttribute(70, "class", "ebook-cover-button");
            // My-library books open straight in the reader at the saved position, from both the
            // cover and the title.
            __builder3.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReaderNav.OpenAtLastPositionAsync(book.Id)));
            __builder3.AddAttribute(72, CssScope);
            __builder3.OpenComponent<LocalBookCover>(73);
            __builder3.AddComponentParameter(74, "CoverImagePath", book.CoverImagePath);
            __builder3.AddComponentParameter(75, "CssClass", "ebook-cover-image");
            __builder3.AddComponentParameter(76, "FallbackClass", "ebook-cover");
            // Shown by LocalBookCover as fallback text when no cover image is used.
            __builder3.AddComponentParameter(77, "FallbackText", CoverGlyph(book.Title));
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.OpenElement(79, "div");
            __builder3.AddAttribute(80, "class", "ebook-list-meta");
            __builder3.AddAttribute(81, CssScope);
            __builder3.OpenElement(82, "button");
            __builder3.AddAttribute(83, "class", "ebook-title-link");
            __builder3.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReaderNav.OpenAtLastPositionAsync(book.Id)));
            __builder3.AddAttribute(85, CssScope);
            __builder3.AddContent(86, book.Title ?? "Untitled");
            __builder3.CloseElement();
            __builder3.OpenElement(88, "div");
            __builder3.AddAttribute(89, CssScope);
            __builder3.AddContent(90, string.IsNullOrWhiteSpace(book.Author) ? T("Common.UnknownAuthor") : book.Author);
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
        }));
        // Keys each card by book id so rows keep their identity when the visible window moves.
        __builder2.SetKey(book.Id);
        __builder2.CloseComponent();
    };

    private RenderFragment MyLibGridRow(GridRow<BookRecord> row) => __builder2 =>
    {
        __builder2.OpenElement(98, "div");
        __builder2.AddAttribute(99, "class", "ebook-grid-row");
        // Uses the same GridColumns as ChunkIntoRows, so a short last row leaves empty cells
        // instead of stretching its cards.
        __builder2.AddAttribute(100, "style", $"grid-template-columns: repeat({GridColumns}, minmax(0, 1fr));");
        __builder2.AddAttribute(101, CssScope);
        // Each card is keyed by book id within its row.
        foreach (var book in row.Items)
        {
            __builder2.OpenElement(102, "div");
            __builder2.AddAttribute(103, "class", "ebook-grid-card");
            __builder2.AddAttribute(104, CssScope);
            __builder2.SetKey(book.Id);
            __builder2.OpenElement(105, "div");
            __builder2.AddAttribute(106, "class", "ebook-grid-item");
            __builder2.AddAttribute(107, CssScope);
            __builder2.OpenElement(108, "div");
            __builder2.AddAttribute(109, "class", "ebook-grid-cover-wrap");
            __builder2.AddAttribute(110, CssScope);
            __builder2.OpenElement(111, "button");
            __builder2.AddAttribute(112, "class", "ebook-grid-cover-button");
            __builder2.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReaderNav.OpenAtLastPositionAsync(book.Id)));
            __builder2.AddAttribute(114, CssScope);
            __builder2.OpenComponent<LocalBookCover>(115);
            __builder2.AddComponentParameter(116, "CoverImagePath", book.CoverImagePath);
            __builder2.AddComponentParameter(117, "CssClass", "ebook-grid-cover-image");
            __builder2.AddComponentParameter(118, "FallbackClass", "ebook-grid-cover");
            __builder2.AddComponentParameter(119, "FallbackText", CoverGlyph(book.Title));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.OpenElement(121, "button");
            __builder2.AddAttribute(122, "class", "ebook-grid-title");
            __builder2.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReaderNav.OpenAtLastPositionAsync(book.Id)));
            __builder2.AddAttribute(124, CssScope);
            __builder2.AddContent(125, book.Title ?? "Untitled");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    };

    private RenderFragment LocalListItem(LocalIndexedBook book) => __builder2 =>
    {
        __builder2.OpenComponent<SxCard>(133);
        __builder2.AddAttribute(134, "ChildContent", (RenderFragment)(__builder3 =>
        {
            __builder3.OpenElement(135, "div");
            __builder3.AddAttribute(136, "class", "ebook-list-item");
            __builder3.AddAttribute(137, CssScope);
            __builder3.OpenElement(138, "button");
            __builder3.AddAttribute(139, "class", "ebook-cover-button");
            // For local books the cover opens the book's info page through the navigation stack,
            // while the title below opens the reader.
            __builder3.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavStack.NavigateTo($"/ebook-info/{book.Id}", false, false)));
            __builder3.AddAttribute(141, CssScope);
            __builder3.OpenComponent<LocalBookCover>(142);
            __builder3.AddComponentParameter(143, "CoverImagePath", book.CoverImagePath);
            __builder3.AddComponentParameter(144, "CssClass", "ebook-cover-image");
            __builder3.AddComponentParameter(145, "FallbackClass", "ebook-cover");
            __builder3.AddComponentParameter(146, "FallbackText", CoverGlyph(book.Title));
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.OpenElement(148, "div");
            __builder3.AddAttribute(149, "class", "ebook-list-meta");
            __builder3.AddAttribute(150, CssScope);
            __builder3.OpenElement(151, "button");
            __builder3.AddAttribute(152, "class", "ebook-title-link");
            // Resolves a readable id first, see OpenLocalBookReaderAsync.
            __builder3.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLocalBookReaderAsync(book.Id)));
            __builder3.AddAttribute(154, CssScope);
            // A book with no title shows its file name without the extension.
            __builder3.AddContent(155, book.Title ?? Path.GetFileNameWithoutExtension(book.FilePath));
            __builder3.CloseElement();
            __builder3.OpenElement(157, "div");
            __builder3.AddAttribute(158, CssScope);
            __builder3.AddContent(159, string.IsNullOrWhiteSpace(book.Author) ? T("Common.UnknownAuthor") : book.Author);
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
        }));
        __builder2.SetKey(book.Id);
        __builder2.CloseComponent();
    };

    private RenderFragment LocalGridRow(GridRow<LocalIndexedBook> row) => __builder2 =>
    {
        __builder2.OpenElement(167, "div");
        __builder2.AddAttribute(168, "class", "ebook-grid-row");
        __builder2.AddAttribute(169, "style", $"grid-template-columns: repeat({GridColumns}, minmax(0, 1fr));");
        __builder2.AddAttribute(170, CssScope);
        foreach (var book in row.Items)
        {
            __builder2.OpenElement(171, "div");
            __builder2.AddAttribute(172, "class", "ebook-grid-card");
            __builder2.AddAttribute(173, CssScope);
            __builder2.SetKey(book.Id);
            __builder2.OpenElement(174, "div");
            __builder2.AddAttribute(175, "class", "ebook-grid-item");
            __builder2.AddAttribute(176, CssScope);
            __builder2.OpenElement(177, "div");
            __builder2.AddAttribute(178, "class", "ebook-grid-cover-wrap");
            __builder2.AddAttribute(179, CssScope);
            __builder2.OpenElement(180, "button");
            __builder2.AddAttribute(181, "class", "ebook-grid-cover-button");
            __builder2.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavStack.NavigateTo($"/ebook-info/{book.Id}", false, false)));
            __builder2.AddAttribute(183, CssScope);
            __builder2.OpenComponent<LocalBookCover>(184);
            __builder2.AddComponentParameter(185, "CoverImagePath", book.CoverImagePath);
            __builder2.AddComponentParameter(186, "CssClass", "ebook-grid-cover-image");
            __builder2.AddComponentParameter(187, "FallbackClass", "ebook-grid-cover");
            __builder2.AddComponentParameter(188, "FallbackText", CoverGlyph(book.Title));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.OpenElement(190, "button");
            __builder2.AddAttribute(191, "class", "ebook-grid-title");
            __builder2.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLocalBookReaderAsync(book.Id)));
            __builder2.AddAttribute(193, CssScope);
            __builder2.AddContent(194, book.Title ?? Path.GetFileNameWithoutExtension(book.FilePath));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    };

    private RenderFragment SkeletonListItem => __builder =>
    {
        // Placeholder shaped like a list item, shown while a page of items is loading.
        __builder.AddMarkupContent(198, @"<div class=""ebook-list-item"" b-jgpchsy3dq><div class=""ph"" style=""width:4.5rem;height:6rem;border-radius:var(--sx-radius-md,0.5rem);flex-shrink:0"" b-jgpchsy3dq></div>
            <div class=""ebook-list-meta"" b-jgpchsy3dq><div class=""ph"" style=""width:60%;height:1em"" b-jgpchsy3dq></div>
                <div class=""ph"" style=""width:35%;height:0.85em"" b-jgpchsy3dq></div></div></div>");
    };

    private RenderFragment SkeletonGridRow => __builder =>
    {
        __builder.OpenElement(199, "div");
        __builder.AddAttribute(200, "class", "ebook-grid-row");
        // Draws GridColumns placeholder cards, so a loading row is as wide as a real one.
        __builder.AddAttribute(201, "style", $"grid-template-columns: repeat({GridColumns}, minmax(0, 1fr));");
        __builder.AddAttribute(202, CssScope);
        for (var i = 0; i < GridColumns; i++)
        {
            __builder.AddMarkupContent(203, @"<div class=""ebook-grid-card"" b-jgpchsy3dq><div class=""ebook-grid-item"" b-jgpchsy3dq><div class=""ebook-grid-cover-wrap"" b-jgpchsy3dq><div class=""ph"" style=""width:100%;aspect-ratio:3/4;border-radius:var(--sx-radius-md,0.5rem)"" b-jgpchsy3dq></div></div>
                        <div class=""ph"" style=""width:80%;height:calc(2 * 1.35em)"" b-jgpchsy3dq></div></div></div>");
        }
        __builder.CloseElement();
    };
}
