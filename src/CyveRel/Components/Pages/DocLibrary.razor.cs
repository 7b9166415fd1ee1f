/*
 * Shows a page of locally indexed books in a list or grid, filtered by a format tab and by search
 * text, with favorites, user collections and a status bar for the local library scan.
 * OnInitializedAsync picks the tab from the route, loads the layout, favorites, collections and
 * counts, starts status polling, and loads a deduplication index in the background. The Virtualize
 * components pull pages through ProvideListItems or ProvideGridRows, which read SearchText,
 * ActiveFormats, GridColumns and _dedupIndex. Search, tab, layout, width and scan-end changes all
 * end in RefreshCountsAsync and/or RefreshVirtualizedAsync. Local book ids are mapped lazily to
 * app ids in _localToAppId, which favorites, collections and the reader share.
 */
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
using CyveRel.Services.Ebook.Similarity;
using CyveRel.Services.LocalLibrary;
using NxReader.Core.Services;
using System.IO;
using System.Linq;

namespace CyveRel.Components.Pages;

/// <summary>
/// The optional segment feeds CategoryFilter; both routes render this same component.
/// </summary>
[Route("/doc-library")]
[Route("/doc-library/{CategoryFilter}")]
public class DocLibrary : ComponentBase, IDisposable
{
    /// <summary>
    /// Matched case-insensitively by RouteTab: "pdf" and "other" pick those tabs, and null or any
    /// other value picks All.
    /// </summary>
    [Parameter] public string? CategoryFilter { get; set; }

    [Inject] private ILocaleState Locale { get; set; } = default!;
    [Inject] private IFavoriteStore FavoriteStore { get; set; } = default!;
    [Inject] private ICollectionService CollectionService { get; set; } = default!;
    [Inject] private LayoutModeStore LayoutStore { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private INavStackService NavStack { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IBookSimilarityService SimilarityService { get; set; } = default!;
    [Inject] private ILocalLibraryService LocalLibrary { get; set; } = default!;

    private string SearchText { get; set; } = string.Empty;
    /// <summary>
    /// Starts as Idle with zero counts until RefreshCountsAsync reads the service's status; polling
    /// later replaces it.
    /// </summary>
    private LocalScanStatus ScanStatus { get; set; } = new(
        ScanRunState.Idle, 0, 0, 0, 0, 0, 0, 0, 0, null, null, null, DateTimeOffset.UtcNow);
    /// <summary>
    /// When non-blank, it replaces the per-state default text in BottomStatusText for every state
    /// except Running.
    /// </summary>
    private string StatusMessage { get; set; } = string.Empty;
    /// <summary>
    /// Books per grid row; JS measurement replaces it after the first render, and every grid paging
    /// calculation multiplies or divides by it.
    /// </summary>
    private int GridColumns { get; set; } = 5;
    /// <summary>
    /// Starts empty, so no book is hidden or flagged until the background load in
    /// OnInitializedAsync finishes or if that load throws. HiddenLocalBookIds are dropped from
    /// fetched pages, and MultiVersionLocalBookIds mark covers.
    /// </summary>
    private DeduplicationIndex _dedupIndex = DeduplicationIndex.Empty;
    /// <summary>
    /// App-level book ids, reloaded in full from FavoriteStore after every toggle.
    /// </summary>
    private IReadOnlySet<string> FavoriteIds { get; set; } = new HashSet<string>();
    /// <summary>
    /// Local index id to app book id, filled only when a book is favorited, added to a collection
    /// or opened in the reader, since resolving needs EnsureReadableBookIdAsync.
    /// </summary>
    private readonly Dictionary<int, string> _localToAppId = new();
    private List<BookCollection> UserCollections { get; set; } = [];

    private BookLayoutMode LayoutMode { get; set; } = BookLayoutMode.List;
    private DocTab ActiveTab { get; set; } = DocTab.All;
    private int TotalCount { get; set; }
    private int FilteredCount { get; set; }
    /// <summary>
    /// Local id of the book the collection dialog is editing; set by OpenCollectionPickerFor before
    /// the dialog is shown.
    /// </summary>
    private int? CollectionPickerLocalId { get; set; }
    private bool ShowCollectionPickerDialog { get; set; }
    /// <summary>
    /// minmax(0, 1fr) gives equal columns that may shrink below their content width, so a long
    /// title cannot widen one card.
    /// </summary>
    private string GridTemplateStyle => $"grid-template-columns: repeat({GridColumns}, minmax(0, 1fr));";
    private string BottomStatusText =>
        ScanStatus.State switch
        {
            ScanRunState.Running => T("Library.Refreshing"),
            ScanRunState.Completed => string.IsNullOrWhiteSpace(StatusMessage) ? T("Library.RefreshCompleted") : StatusMessage,
            ScanRunState.Cancelled => string.IsNullOrWhiteSpace(StatusMessage) ? T("Library.RefreshCancelled") : StatusMessage,
            ScanRunState.Failed => string.IsNullOrWhiteSpace(StatusMessage) ? T("Library.RefreshFailed") : StatusMessage,
            _ => string.IsNullOrWhiteSpace(StatusMessage) ? T("Library.Ready") : StatusMessage,
        };
    /// <summary>
    /// Example: 37 processed of 120 supported is 30.83, which rounds to 31. A total of zero or
    /// below gives 0 instead of dividing by zero, and the clamp caps overshoot at 100.
    /// </summary>
    private int ScanProgressPercent => ScanStatus.SupportedFiles <= 0
        ? 0
        : Math.Clamp((int)Math.Round(ScanStatus.ProcessedFiles * 100d / ScanStatus.SupportedFiles), 0, 100);

    /// <summary>
    /// All uses the full document set; the Ebook tab is only chosen by RouteTab for an EbookLibrary
    /// instance.
    /// </summary>
    private IReadOnlyList<LocalBookFormat> ActiveFormats => ActiveTab switch
    {
        DocTab.Pdf => LocalBookFormatCategories.PdfFormats,
        DocTab.Other => LocalBookFormatCategories.OtherDocumentFormats,
        DocTab.Ebook => LocalBookFormatCategories.EbookFormats,
        _ => LocalBookFormatCategories.DocumentFormats,
    };

    /// <summary>
    /// /ebook-library shows the local library's ebook formats on this page, under its own title.
    /// </summary>
    private string PageTitle => ActiveTab == DocTab.Ebook ? T("Library.Title") : T("DocLibrary.Title");

    /// <summary>
    /// The sequence numbers are fixed literals, so Blazor's diff can match each position across
    /// renders. The two branches of the tab/scan-control if use different numbers so they are never
    /// matched with each other.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", PageTitle);
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "library-page");

        // Header
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "booklist-header");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "booklist-header-row");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "booklist-title-group");
        builder.OpenElement(15, "h1");
        builder.AddContent(17, PageTitle);
        builder.CloseElement();
        builder.OpenElement(19, "p");
        builder.AddContent(21, T("Common.Total"));
        builder.AddContent(22, " ");
        builder.AddContent(23, TotalCount);
        builder.AddContent(24, " | ");
        builder.AddContent(25, T("Common.Filtered"));
        builder.AddContent(26, " ");
        builder.AddContent(27, FilteredCount);
        builder.CloseElement();
        builder.CloseElement(); // booklist-title-group

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "booklist-controls");

        // Tabs; the ebook library has its scan controls there instead.
        if (ActiveTab == DocTab.Ebook)
        {
            // Ebook view: the refresh/continue/cancel buttons take the tab group's place.
            builder.AddContent(31, RenderScanControls());
        }
        else
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "doc-tab-group");
            builder.OpenElement(35, "button");
            // A null class part renders as an empty string, so only the current tab gets "active".
            builder.AddAttribute(36, "class", $"doc-tab-btn {(ActiveTab == DocTab.All ? "active" : null)}");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create(this, () => SwitchTab(DocTab.All)));
            builder.AddContent(39, T("DocLibrary.AllDocs"));
            builder.CloseElement();
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", $"doc-tab-btn {(ActiveTab == DocTab.Pdf ? "active" : null)}");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create(this, () => SwitchTab(DocTab.Pdf)));
            builder.AddContent(45, T("DocLibrary.PdfDocs"));
            builder.CloseElement();
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "class", $"doc-tab-btn {(ActiveTab == DocTab.Other ? "active" : null)}");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create(this, () => SwitchTab(DocTab.Other)));
            builder.AddContent(51, T("DocLibrary.OtherDocs"));
            builder.CloseElement();
            builder.CloseElement(); // doc-tab-group
        }

        // Layout toggle
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "layout-toggle-group");
        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "class", $"layout-icon-button {(LayoutMode == BookLayoutMode.List ? "active" : null)}");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create(this, () => SetLayout(BookLayoutMode.List)));
        builder.AddAttribute(59, "title", T("Common.ListMode"));
        builder.AddMarkupContent(61, "<span class=\"layout-icon-list\"></span>");
        builder.CloseElement();
        builder.OpenElement(63, "button");
        builder.AddAttribute(64, "class", $"layout-icon-button {(LayoutMode == BookLayoutMode.Grid ? "active" : null)}");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create(this, () => SetLayout(BookLayoutMode.Grid)));
        builder.AddAttribute(66, "title", T("Common.GridMode"));
        builder.AddMarkupContent(68, "<span class=\"layout-icon-grid\"></span>");
        builder.CloseElement();
        builder.CloseElement(); // layout-toggle-group

        // Search
        builder.OpenComponent<SxSearch>(70);
        builder.AddComponentParameter(71, "Placeholder", ActiveTab == DocTab.Ebook ? T("Library.SearchPlaceholder") : T("DocLibrary.SearchPlaceholder"));
        builder.AddComponentParameter(72, "Value", SearchText);
        // Each keystroke stores the text and restarts the debounced refresh in OnSearchChanged.
        builder.AddComponentParameter(73, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
        {
            SearchText = value;
            OnSearchChanged();
        }));
        builder.CloseComponent();

        builder.CloseElement(); // booklist-controls
        builder.CloseElement(); // booklist-header-row
        builder.CloseElement(); // booklist-header

        // Virtualized stage
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "ebook-virtual-stage");
        // With no matches a card is shown and no Virtualize is rendered at all.
        if (FilteredCount == 0)
        {
            builder.OpenComponent<SxCard>(78);
            builder.AddAttribute(79, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenElement(80, "p");
                b.AddContent(82, T("Common.NoBooks"));
                b.CloseElement();
            }));
            builder.CloseComponent();
        }
        else if (LayoutMode == BookLayoutMode.List)
        {
            // List mode virtualizes single books; 116 px is the estimated row height Virtualize
            // uses to size the scroll area and compute StartIndex.
            builder.OpenComponent<Virtualize<LocalIndexedBook>>(83);
            builder.AddComponentParameter(84, "ItemsProvider", (ItemsProviderDelegate<LocalIndexedBook>)ProvideListItems);
            builder.AddComponentParameter(85, "ItemSize", 116f);
            builder.AddComponentParameter(86, "ChildContent", (RenderFragment<LocalIndexedBook>)(book => b =>
            {
                b.AddContent(87, RenderListItem(book));
            }));
            // The captured instance lets RefreshVirtualizedAsync force a re-query when search, tab
            // or scan results change.
            builder.AddComponentReferenceCapture(88, component => _listVirtualize = (Virtualize<LocalIndexedBook>)component);
            builder.CloseComponent();
        }
        else
        {
            // Grid mode virtualizes whole rows of GridColumns books, so StartIndex and Count in
            // ProvideGridRows are row counts.
            builder.OpenComponent<Virtualize<GridRow>>(89);
            builder.AddComponentParameter(90, "ItemsProvider", (ItemsProviderDelegate<GridRow>)ProvideGridRows);
            // This row height must match GridRowItemSizePx, which OnGridHostWidthChanged uses to
            // turn scroll offsets into row numbers.
            builder.AddComponentParameter(91, "ItemSize", 280f);
            builder.AddComponentParameter(92, "ChildContent", (RenderFragment<GridRow>)(row => b =>
            {
                b.OpenElement(93, "div");
                b.AddAttribute(94, "class", "ebook-grid-row");
                b.AddAttribute(95, "style", GridTemplateStyle);
                foreach (var item in row.Items)
                {
                    b.AddContent(97, RenderGridItem(item));
                }
                b.CloseElement();
            }));
            builder.AddComponentReferenceCapture(98, component => _gridVirtualize = (Virtualize<GridRow>)component);
            builder.CloseComponent();
        }
        builder.CloseElement(); // ebook-virtual-stage

        // Bottom status bar
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "library-bottom-status-bar");
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "library-bottom-status-main");
        builder.OpenElement(106, "span");
        builder.AddContent(108, BottomStatusText);
        builder.CloseElement();
        // Progress is shown only once the scan has found supported files, which also keeps
        // ScanProgressPercent away from a zero total.
        if (ScanStatus.SupportedFiles > 0)
        {
            builder.OpenElement(109, "span");
            builder.AddContent(111, T("Library.Processed"));
            builder.AddContent(112, " ");
            builder.AddContent(113, ScanStatus.ProcessedFiles);
            builder.AddContent(114, "/");
            builder.AddContent(115, ScanStatus.SupportedFiles);
            builder.AddContent(116, " (");
            builder.AddContent(117, ScanProgressPercent);
            builder.AddContent(118, "%)");
            builder.CloseElement();
        }
        builder.CloseElement(); // library-bottom-status-main
        if (!string.IsNullOrWhiteSpace(ScanStatus.LastError))
        {
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "library-bottom-status-error");
            builder.AddContent(122, T("Library.LastError"));
            builder.AddContent(123, " ");
            builder.AddContent(124, ScanStatus.LastError);
            builder.CloseElement();
        }
        builder.CloseElement(); // library-bottom-status-bar

        builder.CloseElement(); // library-page

        // Collection picker dialog
        builder.OpenComponent<SxDialog>(126);
        builder.AddComponentParameter(127, "Title", T("Common.AddToCollection"));
        builder.AddComponentParameter(128, "Width", "400px");
        builder.AddComponentParameter(129, "Visible", ShowCollectionPickerDialog);
        builder.AddComponentParameter(130, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value =>
        {
            ShowCollectionPickerDialog = value;
        }));
        builder.AddAttribute(131, "ChildContent", (RenderFragment)(b =>
        {
            foreach (var col in UserCollections)
            {
                // The same app id is used for every collection; if the book's id is not resolved
                // yet it is null and every box renders unchecked.
                var appId = CollectionPickerLocalId.HasValue ? _localToAppId.GetValueOrDefault(CollectionPickerLocalId.Value) : null;
                var isInCollection = appId is not null && col.BookIds.Contains(appId);
                b.OpenElement(132, "div");
                b.AddAttribute(133, "class", "collection-pick-item");
                b.OpenElement(135, "label");
                b.AddAttribute(136, "class", "collection-check-label");
                b.OpenElement(138, "input");
                b.AddAttribute(139, "type", "checkbox");
                b.AddAttribute(140, "checked", isInCollection);
                // The non-null assertion holds because the dialog only becomes visible after
                // OpenCollectionPickerFor has set CollectionPickerLocalId; a checkbox's change
                // value arrives as a bool.
                b.AddAttribute(141, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => ToggleCollectionFromPickerAsync(CollectionPickerLocalId!.Value, col.Id, (bool)e.Value!)));
                b.CloseElement(); // input
                b.OpenElement(144, "span");
                b.AddContent(146, col.Name);
                b.CloseElement();
                b.CloseElement(); // label
                b.CloseElement(); // collection-pick-item
            }
        }));
        builder.AddAttribute(147, "Footer", (RenderFragment)(b =>
        {
            b.OpenComponent<SxButton>(148);
            b.AddComponentParameter(149, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                ShowCollectionPickerDialog = false;
            }));
            b.AddAttribute(150, "ChildContent", (RenderFragment)(c => c.AddContent(151, T("Common.Done"))));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The order matters: the tab must be known before RefreshCountsAsync uses ActiveFormats, and
    /// the counts read the first ScanStatus before polling compares against it.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Locale.Changed += HandleLocaleChanged;
        ActiveTab = RouteTab();
        // The layout is stored under one key, so every tab and the ebook view share a single
        // list/grid choice.
        LayoutMode = LayoutStore.GetMode("doc-library") == ViewLayoutMode.Grid ? BookLayoutMode.Grid : BookLayoutMode.List;
        FavoriteIds = await FavoriteStore.GetFavoritesAsync();
        await LoadUserCollectionsAsync();
        await RefreshCountsAsync();
        StartStatusPolling();
        // Runs the deduplication load off the render path so the page shows at once. InvokeAsync
        // moves the recount and re-query onto the renderer's dispatcher. If the load throws, the
        // exception is swallowed and _dedupIndex stays empty.
        _ = Task.Run(async () =>
        {
            try
            {
                var snapshot = await SimilarityService.GetDeduplicationIndexAsync();
                _dedupIndex = snapshot;
                await InvokeAsync(async () =>
                {
                    await RefreshCountsAsync();
                    await RefreshVirtualizedAsync();
                });
            }
            catch { }
        });
    }

    protected override async Task OnParametersSetAsync()
    {
        var tab = RouteTab();
        // OnInitializedAsync has already counted with the route's tab, so only a different tab
        // needs a recount. Nothing is fetched twice on first load.
        if (tab != ActiveTab)
        {
            ActiveTab = tab;
            await RefreshCountsAsync();
            await RefreshVirtualizedAsync();
        }
    }

    /// <summary>
    /// JS needs the page's DOM to exist, so the width observer and the first column measurement
    /// wait for the first render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // This reference lets the JS observer call OnGridHostWidthChanged; Dispose releases
            // it.
            _selfRef = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("cyverelLayout.observeWidth", ".ebook-virtual-stage", _selfRef, nameof(OnGridHostWidthChanged));
            await UpdateGridColumnsAsync();
        }
    }

    /// <summary>
    /// An EbookLibrary instance always gets the Ebook tab, whatever its route parameter; otherwise
    /// the tab comes from CategoryFilter, for example "PDF" becomes "pdf" and picks Pdf.
    /// </summary>
    private DocTab RouteTab()
    {
        if (this is EbookLibrary)
            return DocTab.Ebook;
        return CategoryFilter?.ToLowerInvariant() switch
        {
            "pdf" => DocTab.Pdf,
            "other" => DocTab.Other,
            _ => DocTab.All,
        };
    }

    /// <summary>
    /// The ebook library's scan controls: refresh (a full scan) and continue, or cancel while a
    /// scan runs.
    /// </summary>
    private RenderFragment RenderScanControls() => builder =>
    {
        // While a scan is Running or Paused only Cancel is offered; in any other state Refresh
        // starts a full scan and Continue resumes an interrupted one.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "library-scan-controls");
        if (ScanStatus.State is ScanRunState.Running or ScanRunState.Paused)
        {
            AddScanButton(builder, 2, "stop", T("Common.Cancel"), async () =>
            {
                StatusMessage = T("Library.CancelRequested");
                await LocalLibrary.CancelScanAsync();
            });
        }
        else
        {
            AddScanButton(builder, 3, "rotate", T("Common.Refresh"), () => StartScanAsync(false, T("Library.RefreshStarted")));
            AddScanButton(builder, 4, "forward", T("Library.Continue"), () => StartScanAsync(true, T("Library.ContinueScan")));
        }
        builder.CloseElement();
    };

    /// <summary>
    /// The region scopes the inner sequence numbers 0 to 3, so the Refresh and Continue buttons can
    /// reuse them without colliding in the diff.
    /// </summary>
    private void AddScanButton(RenderTreeBuilder builder, int sequence, string icon, string text, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "IconStart", icon);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private async Task StartScanAsync(bool continueInterrupted, string message)
    {
        StatusMessage = message;
        await LocalLibrary.StartScanAsync(continueInterrupted);
        // Polling restarts from Running, so the scan's end reloads the list however soon it comes.
        ScanStatus = ScanStatus with { State = ScanRunState.Running };
        StartStatusPolling();
    }

    /// <summary>
    /// TotalCount ignores the search text. FilteredCount is only queried again when the text is
    /// non-blank; otherwise it equals TotalCount. The scan status is re-read here too, so each
    /// recount also refreshes the status bar.
    /// </summary>
    private async Task RefreshCountsAsync()
    {
        TotalCount = await LocalLibrary.CountBooksAsync(formats: ActiveFormats);
        FilteredCount = string.IsNullOrWhiteSpace(SearchText)
            ? TotalCount
            : await LocalLibrary.CountBooksAsync(SearchText, ActiveFormats);
        ScanStatus = await LocalLibrary.GetScanStatusAsync();
    }

    /// <summary>
    /// Hidden duplicates are removed after the query, so 20 extra rows are fetched to fill the
    /// page. Example: Count 30 with hidden ids fetches 50, drops the hidden ones and takes 30. The
    /// reported total is FilteredCount.
    /// </summary>
    private async ValueTask<ItemsProviderResult<LocalIndexedBook>> ProvideListItems(ItemsProviderRequest request)
    {
        var hiddenCount = _dedupIndex.HiddenLocalBookIds.Count;
        var fetchCount = request.Count + (hiddenCount > 0 ? 20 : 0);
        var rows = await LocalLibrary.ListBooksAsync(SearchText, fetchCount, request.StartIndex, ActiveFormats);
        var filteredRows = hiddenCount > 0
            ? rows.Where(b => !_dedupIndex.HiddenLocalBookIds.Contains(b.Id)).Take(request.Count).ToList()
            : rows;
        return new ItemsProviderResult<LocalIndexedBook>(filteredRows, FilteredCount);
    }

    private async ValueTask<ItemsProviderResult<GridRow>> ProvideGridRows(ItemsProviderRequest request)
    {
        // Rows become book offsets. Example: StartIndex 4 and Count 3 with 5 columns give
        // startItem 20 and requestItems 15, or 35 fetched when some ids are hidden.
        var startItem = request.StartIndex * GridColumns;
        var requestItems = request.Count * GridColumns;
        var hiddenCount = _dedupIndex.HiddenLocalBookIds.Count;
        var fetchItems = requestItems + (hiddenCount > 0 ? 20 : 0);
        var rows = await LocalLibrary.ListBooksAsync(SearchText, fetchItems, startItem, ActiveFormats);
        var filteredRows = hiddenCount > 0
            ? rows.Where(b => !_dedupIndex.HiddenLocalBookIds.Contains(b.Id)).Take(requestItems).ToList()
            : rows;
        // Chunk splits the books into rows of GridColumns; only the last row can be shorter.
        var gridRows = filteredRows
            .Chunk(GridColumns)
            .Select(chunk => new GridRow(chunk))
            .ToList();
        // The total is given in rows, rounding up. Example: 23 books in 5 columns is 5 rows, the
        // last holding 3.
        var total = GridColumns <= 0 ? 0 : (int)Math.Ceiling(FilteredCount / (double)GridColumns);
        return new ItemsProviderResult<GridRow>(gridRows, total);
    }

    /// <summary>
    /// Returns false for any book whose app id has not yet been stored in _localToAppId by a
    /// favorite, collection or reader action on this page.
    /// </summary>
    private bool IsBookFavorited(int localBookId)
        => _localToAppId.TryGetValue(localBookId, out var appId) && appId is not null && FavoriteIds.Contains(appId);

    private async Task ToggleFavoriteAsync(int localBookId)
    {
        // A missing or null cached id is resolved and cached. When the resolved id is blank
        // nothing is toggled.
        if (!_localToAppId.TryGetValue(localBookId, out var appId) || appId is null)
        {
            appId = await LocalLibrary.EnsureReadableBookIdAsync(localBookId);
            _localToAppId[localBookId] = appId;
        }
        if (string.IsNullOrWhiteSpace(appId))
            return;
        await FavoriteStore.ToggleFavoriteAsync(appId);
        // Reloading the whole set keeps the stars matching the store after the toggle;
        // StateHasChanged redraws them.
        FavoriteIds = await FavoriteStore.GetFavoritesAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Only user-kind collections are offered in the picker. A failure to list them empties the
    /// picker instead of breaking the page.
    /// </summary>
    private async Task LoadUserCollectionsAsync()
    {
        try
        {
            var all = await CollectionService.ListCollectionsAsync();
            UserCollections = all.Where(c => c.Kind == BookCollectionKind.User).ToList();
        }
        catch
        {
            UserCollections = [];
        }
    }

    private async Task OpenCollectionPickerFor(int localBookId)
    {
        // Resolves the app id before the dialog opens, so the checkboxes can reflect the book's
        // membership; a key already present is not looked up again.
        if (!_localToAppId.ContainsKey(localBookId))
        {
            var appId = await LocalLibrary.EnsureReadableBookIdAsync(localBookId);
            _localToAppId[localBookId] = appId;
        }
        CollectionPickerLocalId = localBookId;
        ShowCollectionPickerDialog = true;
    }

    private async Task ToggleCollectionFromPickerAsync(int localBookId, string collectionId, bool isChecked)
    {
        if (!_localToAppId.TryGetValue(localBookId, out var appId) || appId is null)
        {
            appId = await LocalLibrary.EnsureReadableBookIdAsync(localBookId);
            _localToAppId[localBookId] = appId;
        }
        if (string.IsNullOrWhiteSpace(appId))
            return;
        if (isChecked)
            await CollectionService.AddBookToCollectionAsync(collectionId, appId);
        else
            await CollectionService.RemoveBookFromCollectionAsync(collectionId, appId);
        // Reloading refreshes each collection's BookIds, so the dialog's checkboxes show the
        // stored result.
        await LoadUserCollectionsAsync();
    }

    private async Task OpenReaderAsync(int localBookId)
    {
        // Always asks the service instead of the cache, since the book may only now have become
        // readable. A blank id shows a status message and does not navigate.
        var appId = await LocalLibrary.EnsureReadableBookIdAsync(localBookId);
        if (string.IsNullOrWhiteSpace(appId))
        {
            StatusMessage = T("Library.NotReadableYet");
            return;
        }
        _localToAppId[localBookId] = appId;
        Navigation.NavigateTo(ReaderRouteHelper.BuildRoute("ebook", appId), false);
    }

    /// <summary>
    /// The info page takes the local index id, not the app id.
    /// </summary>
    private void OpenInfo(int localBookId)
        => NavStack.NavigateTo($"/ebook-info/{localBookId}");

    /// <summary>
    /// A minimal card per book: cover to the info page, title to the reader, author, format label,
    /// star and an overflow menu.
    /// </summary>
    private RenderFragment RenderListItem(LocalIndexedBook book) => builder =>
    {
        builder.OpenComponent<SxCard>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "ebook-list-item");

            // Cover (click → info page)
            b.OpenElement(2, "button");
            b.AddAttribute(3, "class", "ebook-cover-button");
            b.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => OpenInfo(book.Id)));
            b.AddAttribute(5, "title", "Open info");
            b.OpenComponent<LocalBookCover>(6);
            b.AddComponentParameter(7, "CoverImagePath", book.CoverImagePath);
            b.AddComponentParameter(8, "CssClass", "ebook-cover-image");
            b.AddComponentParameter(9, "FallbackClass", "ebook-cover");
            b.AddComponentParameter(10, "FallbackText", CoverGlyph(book));
            b.AddComponentParameter(11, "IsMultiVersion", _dedupIndex.MultiVersionLocalBookIds.Contains(book.Id));
            b.CloseComponent();
            b.CloseElement();

            // Meta
            b.OpenElement(8, "div");
            b.AddAttribute(9, "class", "ebook-list-meta");

            // Title  (click → reader)
            b.OpenElement(10, "button");
            b.AddAttribute(11, "class", "ebook-title-link");
            b.AddAttribute(12, "onclick", EventCallback.Factory.Create(this, () => OpenReaderAsync(book.Id)));
            // Falls back to the file name only when Title is null; an empty Title is shown as is.
            b.AddContent(13, book.Title ?? Path.GetFileNameWithoutExtension(book.FilePath));
            b.CloseElement();

            b.OpenElement(14, "div");
            b.AddContent(15, string.IsNullOrWhiteSpace(book.Author) ? T("Common.UnknownAuthor") : book.Author);
            b.CloseElement();

            b.OpenElement(16, "div");
            b.AddContent(17, FormatLabel(book.Format));
            b.CloseElement();

            b.CloseElement(); // ebook-list-meta

            // Actions — star + overflow menu
            b.OpenElement(18, "div");
            b.AddAttribute(19, "class", "list-item-actions");

            // Star
            b.OpenElement(20, "button");
            b.AddAttribute(21, "class", $"star-icon-btn {(IsBookFavorited(book.Id) ? "starred" : "")}");
            b.AddAttribute(22, "onclick", EventCallback.Factory.Create(this, () => ToggleFavoriteAsync(book.Id)));
            // Stops the star click from bubbling to enclosing click handlers.
            b.AddEventStopPropagationAttribute(23, "onclick", true);
            b.AddAttribute(24, "title", IsBookFavorited(book.Id) ? T("Common.RemoveFromFavorites") : T("Common.AddToFavorites"));
            b.OpenElement(25, "i");
            b.AddAttribute(26, "class", $"{(IsBookFavorited(book.Id) ? "fa-solid" : "fa-regular")} fa-star");
            b.CloseElement(); // i
            b.CloseElement(); // button

            // Menu
            b.OpenComponent<SxMenuButton>(27);
            b.AddComponentParameter(28, "TriggerIcon", "ellipsis-vertical");
            b.AddComponentParameter(29, "TriggerAppearance", ButtonAppearance.Subtle);
            b.AddComponentParameter(30, "ChildContent", (RenderFragment)(mb =>
            {
                mb.OpenComponent<SxMenuItem>(0);
                mb.AddComponentParameter(1, "Text", IsBookFavorited(book.Id) ? T("Common.RemoveFromFavorites") : T("Common.AddToFavorites"));
                mb.AddComponentParameter(2, "Icon", "star");
                mb.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, () => ToggleFavoriteAsync(book.Id)));
                mb.CloseComponent();
                mb.OpenComponent<SxDivider>(4);
                mb.CloseComponent();
                mb.OpenComponent<SxMenuItem>(8);
                mb.AddComponentParameter(9, "Text", T("Common.AddToCollection"));
                mb.AddComponentParameter(10, "Icon", "folder-plus");
                mb.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create(this, () => OpenCollectionPickerFor(book.Id)));
                mb.CloseComponent();
                mb.OpenComponent<SxDivider>(12);
                mb.CloseComponent();
                mb.OpenComponent<SxMenuItem>(16);
                mb.AddComponentParameter(17, "Text", T("Common.Read"));
                mb.AddComponentParameter(18, "Icon", "book-open");
                mb.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create(this, () => OpenReaderAsync(book.Id)));
                mb.CloseComponent();
                mb.OpenComponent<SxDivider>(20);
                mb.CloseComponent();
                mb.OpenComponent<SxMenuItem>(24);
                mb.AddComponentParameter(25, "Text", T("Common.BookInfo"));
                mb.AddComponentParameter(26, "Icon", "circle-info");
                mb.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create(this, () => OpenInfo(book.Id)));
                mb.CloseComponent();
            }));
            b.CloseComponent();

            b.CloseElement(); // list-item-actions

            b.CloseElement(); // ebook-list-item
        }));
        // The key ties each card to its book id, so Virtualize reuses the right component
        // instances as rows scroll in and out.
        builder.SetKey(book.Id);
        builder.CloseComponent();
    };

    /// <summary>
    /// Same actions as the list item, arranged as a cover with a hover overlay and the title below.
    /// </summary>
    private RenderFragment RenderGridItem(LocalIndexedBook book) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ebook-grid-card");
        // The key on the card keeps each book's DOM and components stable when grid rows are
        // re-chunked.
        builder.SetKey(book.Id);

        // Cover + hover overlay
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ebook-grid-item");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ebook-grid-cover-wrap");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "ebook-grid-cover-button");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create(this, () => OpenInfo(book.Id)));
        builder.AddAttribute(9, "title", "Open info");
        builder.OpenComponent<LocalBookCover>(10);
        builder.AddComponentParameter(11, "CoverImagePath", book.CoverImagePath);
        builder.AddComponentParameter(12, "CssClass", "ebook-grid-cover-image");
        builder.AddComponentParameter(13, "FallbackClass", "ebook-grid-cover");
        builder.AddComponentParameter(14, "FallbackText", CoverGlyph(book));
        builder.AddComponentParameter(15, "IsMultiVersion", _dedupIndex.MultiVersionLocalBookIds.Contains(book.Id));
        builder.CloseComponent();
        builder.CloseElement(); // ebook-grid-cover-button

        // Hover overlay
        builder.OpenElement(12, "div");
        // has-starred marks the overlay when the book is favorited.
        builder.AddAttribute(13, "class", $"grid-overlay-actions {(IsBookFavorited(book.Id) ? "has-starred" : "")}");
        // Star button
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", $"grid-action-btn {(IsBookFavorited(book.Id) ? "starred" : "")}");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create(this, () => ToggleFavoriteAsync(book.Id)));
        builder.AddEventStopPropagationAttribute(17, "onclick", true);
        builder.AddAttribute(18, "title", IsBookFavorited(book.Id) ? T("Common.RemoveFromFavorites") : T("Common.AddToFavorites"));
        builder.OpenElement(19, "i");
        builder.AddAttribute(20, "class", $"{(IsBookFavorited(book.Id) ? "fa-solid" : "fa-regular")} fa-star");
        builder.CloseElement();
        builder.CloseElement(); // grid-action-btn

        // Menu button
        builder.OpenComponent<SxMenuButton>(21);
        builder.AddComponentParameter(22, "TriggerIcon", "ellipsis-vertical");
        builder.AddComponentParameter(23, "TriggerAppearance", ButtonAppearance.Subtle);
        builder.AddComponentParameter(24, "CssClass", "grid-menu-overlay");
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(mb =>
        {
            mb.OpenComponent<SxMenuItem>(0);
            mb.AddComponentParameter(1, "Text", IsBookFavorited(book.Id) ? T("Common.RemoveFromFavorites") : T("Common.AddToFavorites"));
            mb.AddComponentParameter(2, "Icon", "star");
            mb.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, () => ToggleFavoriteAsync(book.Id)));
            mb.CloseComponent();
            mb.OpenComponent<SxDivider>(4);
            mb.CloseComponent();
            mb.OpenComponent<SxMenuItem>(8);
            mb.AddComponentParameter(9, "Text", T("Common.AddToCollection"));
            mb.AddComponentParameter(10, "Icon", "folder-plus");
            mb.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create(this, () => OpenCollectionPickerFor(book.Id)));
            mb.CloseComponent();
            mb.OpenComponent<SxDivider>(12);
            mb.CloseComponent();
            mb.OpenComponent<SxMenuItem>(16);
            mb.AddComponentParameter(17, "Text", T("Common.Read"));
            mb.AddComponentParameter(18, "Icon", "book-open");
            mb.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create(this, () => OpenReaderAsync(book.Id)));
            mb.CloseComponent();
            mb.OpenComponent<SxDivider>(20);
            mb.CloseComponent();
            mb.OpenComponent<SxMenuItem>(24);
            mb.AddComponentParameter(25, "Text", T("Common.BookInfo"));
            mb.AddComponentParameter(26, "Icon", "circle-info");
            mb.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create(this, () => OpenInfo(book.Id)));
            mb.CloseComponent();
        }));
        builder.CloseComponent(); // SxMenuButton

        builder.CloseElement(); // grid-overlay-actions
        builder.CloseElement(); // ebook-grid-cover-wrap

        // Title (click → reader)
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "ebook-grid-title");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create(this, () => OpenReaderAsync(book.Id)));
        builder.AddContent(30, book.Title ?? Path.GetFileNameWithoutExtension(book.FilePath));
        builder.CloseElement(); // ebook-grid-title
        builder.CloseElement(); // ebook-grid-item

        builder.CloseElement(); // ebook-grid-card
    };

    /// <summary>
    /// Examples: "Deep Learning Basics" gives "DL", "Rust" gives "RU", "x" gives "X". A null title
    /// falls back to the file name, and a blank result gives "Doc".
    /// </summary>
    private static string CoverGlyph(LocalIndexedBook book)
    {
        var title = book.Title ?? Path.GetFileNameWithoutExtension(book.FilePath);
        if (string.IsNullOrWhiteSpace(title)) return "Doc";
        var parts = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1) return parts[0].Length < 2 ? parts[0].ToUpperInvariant() : parts[0][..2].ToUpperInvariant();
        return new string(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])).ToArray());
    }

    /// <summary>
    /// Listed formats get fixed labels; any other value shows its enum name.
    /// </summary>
    private static string FormatLabel(LocalBookFormat format)
        => format switch
        {
            LocalBookFormat.Pdf => "PDF",
            LocalBookFormat.Txt => "TXT",
            LocalBookFormat.Markdown => "Markdown",
            LocalBookFormat.Djvu => "DjVu",
            LocalBookFormat.Docx => "DOCX",
            LocalBookFormat.Rtf => "RTF",
            LocalBookFormat.Chm => "CHM",
            _ => format.ToString(),
        };

    /// <summary>
    /// Only changes the URL. The tab itself changes when the new route parameter reaches
    /// OnParametersSetAsync, which recounts and re-queries.
    /// </summary>
    private void SwitchTab(DocTab tab)
    {
        if (tab == ActiveTab) return;
        var url = tab switch
        {
            DocTab.Pdf => "/doc-library/pdf",
            DocTab.Other => "/doc-library/other",
            _ => "/doc-library",
        };
        NavStack.NavigateTo(url);
    }

    /// <summary>
    /// The refresh and the column measurement are started without awaiting, so the click returns at
    /// once. Grid mode needs a fresh column count, since the stage width may have changed while the
    /// list was shown.
    /// </summary>
    private void SetLayout(BookLayoutMode mode)
    {
        LayoutMode = mode;
        LayoutStore.SetMode("doc-library", mode == BookLayoutMode.Grid ? ViewLayoutMode.Grid : ViewLayoutMode.List);
        _ = RefreshVirtualizedAsync();
        if (mode == BookLayoutMode.Grid) _ = UpdateGridColumnsAsync();
    }

    /// <summary>
    /// Debounces typing: each change cancels the previous wait, so only text left unchanged for 180
    /// ms triggers a recount and re-query. Example: typing "pdf" quickly runs one refresh, for
    /// "pdf".
    /// </summary>
    private void OnSearchChanged()
    {
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(180, token);
                if (token.IsCancellationRequested) return;
                await RefreshCountsAsync();
                await RefreshVirtualizedAsync();
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    /// <summary>
    /// Runs on the renderer's dispatcher because callers include thread-pool tasks. Only the
    /// Virtualize for the current layout is re-queried; if none is rendered, the StateHasChanged
    /// call still redraws counts and status.
    /// </summary>
    private async Task RefreshVirtualizedAsync()
    {
        await InvokeAsync(async () =>
        {
            if (LayoutMode == BookLayoutMode.List && _listVirtualize is not null)
                await _listVirtualize.RefreshDataAsync();
            else if (LayoutMode == BookLayoutMode.Grid && _gridVirtualize is not null)
                await _gridVirtualize.RefreshDataAsync();
            StateHasChanged();
        });
    }

    private async Task UpdateGridColumnsAsync()
    {
        try
        {
            // Both limits are passed to the JS helper as they stand; the result is forced to at
            // least 1 column.
            const int maxColumns = 10;
            const double gridMinItemWidthRatio = 0.75;
            var columns = await JS.InvokeAsync<int>(
                "cyverelLayout.getGridColumns",
                ".ebook-virtual-stage",
                maxColumns,
                gridMinItemWidthRatio);
            columns = Math.Max(1, columns);
            // An unchanged count skips the refresh, so repeated measurements cost no query. A JS
            // failure is swallowed and leaves GridColumns as it was.
            if (columns == GridColumns) return;
            GridColumns = columns;
            await RefreshVirtualizedAsync();
        }
        catch { }
    }

    private Virtualize<LocalIndexedBook>? _listVirtualize;
    private Virtualize<GridRow>? _gridVirtualize;
    private DotNetObjectReference<DocLibrary>? _selfRef;

    /// <summary>
    /// Must equal the grid Virtualize ItemSize, or the scroll anchoring in OnGridHostWidthChanged
    /// lands on the wrong row.
    /// </summary>
    private const int GridRowItemSizePx = 280;

    [JSInvokable]
    public async Task OnGridHostWidthChanged(double width)
    {
        if (LayoutMode != BookLayoutMode.Grid || width <= 0) return;

        const double minStageWidthPx = 160;
        var newColumns = Math.Max(1, (int)Math.Floor(width / minStageWidthPx));
        if (newColumns == GridColumns) return;

        var oldColumns = GridColumns;
        // Keeps roughly the same books in view. Example: scrollTop 1400 is row 5, and 5 old
        // columns make item 25 the anchor. With 6 new columns that item sits in row 4, so the
        // scroll moves to 1120.
        var scrollTop = await JS.InvokeAsync<double>("cyverelLayout.getScrollTop", ".ebook-virtual-stage");
        var approxRow = Math.Max(0, (int)Math.Floor(scrollTop / GridRowItemSizePx));
        var anchorItemIndex = approxRow * oldColumns;

        GridColumns = newColumns;
        await RefreshVirtualizedAsync();

        var newRow = Math.Max(0, anchorItemIndex / newColumns);
        var newScrollTop = newRow * GridRowItemSizePx;
        await JS.InvokeVoidAsync("cyverelLayout.setScrollTop", ".ebook-virtual-stage", newScrollTop);
    }

    /// <summary>
    /// Compares only state, file counts, error and timestamp; changes in any other field do not
    /// count as a new status and cause no redraw.
    /// </summary>
    private static bool IsSameStatus(LocalScanStatus a, LocalScanStatus b)
        => a.State == b.State
           && a.TotalFiles == b.TotalFiles
           && a.ProcessedFiles == b.ProcessedFiles
           && a.LastError == b.LastError
           && a.UpdatedAt == b.UpdatedAt;

    /// <summary>
    /// Replaces any earlier polling loop by cancelling its token. The loop polls every 700 ms while
    /// a scan runs and every 3 s otherwise, until the token is cancelled by a restart or by
    /// Dispose.
    /// </summary>
    private void StartStatusPolling()
    {
        _pollCts?.Cancel();
        _pollCts = new CancellationTokenSource();
        var token = _pollCts.Token;
        var previousStatus = ScanStatus;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var latest = await LocalLibrary.GetScanStatusAsync(token);
                    // Only the first poll that sees a terminal state written since the last poll
                    // reloads counts and rows. Later polls of the same state just wait, and so does
                    // one that reads the last scan's end before a new scan has written Running.
                    var completedTransition =
                        latest.State is ScanRunState.Completed or ScanRunState.Cancelled or ScanRunState.Failed
                        && latest.UpdatedAt != previousStatus.UpdatedAt;
                    // A changed status updates the status bar, even when no recount is needed.
                    var shouldRefresh = !IsSameStatus(previousStatus, latest);
                    if (shouldRefresh)
                        ScanStatus = latest;
                    if (completedTransition)
                    {
                        // A notice such as "Refresh started." gives way to the scan's outcome.
                        StatusMessage = string.Empty;
                        await RefreshCountsAsync();
                        await RefreshVirtualizedAsync();
                    }
                    else if (shouldRefresh)
                    {
                        await InvokeAsync(StateHasChanged);
                    }
                    previousStatus = latest;
                    await Task.Delay(latest.State == ScanRunState.Running ? 700 : 3000, token);
                }
                catch (OperationCanceledException) { break; }
            }
        }, token);
    }

    /// <summary>
    /// Looks up the key in the current locale on every call, so a rerender after a locale change
    /// picks up new text.
    /// </summary>
    private string T(string key) => AppTranslations.Get(Locale.CultureName, key);

    /// <summary>
    /// The event may be raised off the renderer's thread, so InvokeAsync schedules the rerender
    /// there.
    /// </summary>
    private void HandleLocaleChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Stops the locale subscription, both background loops and the JS width observer before
    /// releasing the JS reference, so nothing keeps calling into a disposed component. Errors from
    /// the observer teardown are swallowed.
    /// </summary>
    public void Dispose()
    {
        Locale.Changed -= HandleLocaleChanged;
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        try { _ = JS.InvokeVoidAsync("cyverelLayout.unobserveWidth", ".ebook-virtual-stage"); }
        catch { }
        _selfRef?.Dispose();
    }

    private CancellationTokenSource? _pollCts;
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// One virtualized grid row holding up to GridColumns books.
    /// </summary>
    private sealed record GridRow(IReadOnlyList<LocalIndexedBook> Items);

    private enum BookLayoutMode { List, Grid }
    private enum DocTab { All, Pdf, Other, Ebook }
}
