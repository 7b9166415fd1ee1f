/*
 * Shows a virtualized list or grid of book groups (authors, publishers, languages or subjects) for
 * one library section, and links each group to its own browse and detail pages. Both layouts load
 * pages through FetchGroupsAsync, which picks the service and format filter from the section in
 * the current URL. It recounts the total only while _needsCountRefresh is set or no fresh count
 * has landed. A search is debounced before refreshing, a parameter change resets state, and a
 * JavaScript width observer drives the grid's column count until Dispose releases it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using NextUI.Blazor.Services;
using NextUI.Core;
using CyveRel.Services;
using CyveRel.Services.Ebook;
using CyveRel.Services.LocalLibrary;

namespace CyveRel.Components.Pages;

[Route("/ebook-library/browse/{Dimension}")]
public partial class BrowseGroups : ComponentBase, IDisposable
{
    /// <summary>
    /// Stays false until a load with a fresh count lands in ApplyCountIfNeeded; until then every
    /// fetch recounts.
    /// </summary>
    private bool _hasLoaded;
    /// <summary>
    /// Holds the pending search debounce so the next keystroke or Dispose can cancel it.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Handed to JavaScript so the width observer can call OnGridHostWidthChanged; disposed in
    /// Dispose.
    /// </summary>
    private DotNetObjectReference<BrowseGroups>? _selfRef;
    /// <summary>
    /// Either reference may be null; RefreshVirtualizeAsync skips a null one.
    /// </summary>
    private Virtualize<BrowseGroup>? _listVirtualize;
    private Virtualize<GridRow>? _gridVirtualize;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NextUI.Core.ILocaleState Locale { get; set; } = default!;
    [Inject] private LayoutModeStore LayoutStore { get; set; } = default!;
    [Inject] private INavStackService NavStack { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IEbookLibraryService EbookLibrary { get; set; } = default!;
    [Inject] private ILocalLibraryService LocalLibrary { get; set; } = default!;

    [Parameter]
    public string Dimension { get; set; } = "author";

    private int TotalCount { get; set; }
    private string SearchText { get; set; } = string.Empty;
    private ViewLayoutMode LayoutMode { get; set; }
    private bool _needsCountRefresh = true;
    private int GridColumns { get; set; } = 5;

    /// <summary>
    /// Matching ignores case, and null or unknown values fall back to Author, e.g. "Publisher"
    /// gives Publisher and "genre" gives Author.
    /// </summary>
    private BrowseDimension ParsedDimension => Dimension?.ToLowerInvariant() switch
    {
        "author" => BrowseDimension.Author,
        "publisher" => BrowseDimension.Publisher,
        "language" => BrowseDimension.Language,
        "subject" => BrowseDimension.Subject,
        _ => BrowseDimension.Author
    };

    private string DimensionLabel => ParsedDimension switch
    {
        BrowseDimension.Author => T("Browse.Authors"),
        BrowseDimension.Publisher => T("Browse.Publishers"),
        BrowseDimension.Language => T("Browse.Languages"),
        BrowseDimension.Subject => T("Browse.Subjects"),
        _ => T("Browse.Authors")
    };

    /// <summary>
    /// Taken from the current URL rather than a route parameter, e.g. "my-library/browse/author"
    /// gives "my-library"; any other prefix gives "ebook-library". It drives both the format filter
    /// and the links built in NavigateToGroup.
    /// </summary>
    private string Section
    {
        get
        {
            var path = Navigation.ToBaseRelativePath(Navigation.Uri);
            if (path.StartsWith("my-library", StringComparison.OrdinalIgnoreCase))
                return "my-library";
            if (path.StartsWith("doc-library", StringComparison.OrdinalIgnoreCase))
                return "doc-library";
            return "ebook-library";
        }
    }

    /// <summary>
    /// Clears the search and forces a recount whenever the route value changes.
    /// </summary>
    protected override void OnParametersSet()
    {
        SearchText = string.Empty;
        LayoutMode = LayoutStore.GetMode("browse-groups");
        _needsCountRefresh = true;
        _hasLoaded = false;

        if (_listVirtualize != null || _gridVirtualize != null)
        {
            // Runs on the renderer without being awaited, so this method stays synchronous; it
            // renders first so the restored layout shows before data reloads.
            _ = InvokeAsync(async () =>
            {
                StateHasChanged();
                await RefreshVirtualizeAsync();
            });
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _selfRef = DotNetObjectReference.Create(this);
            // JavaScript watches the width of the stage element and reports back through
            // OnGridHostWidthChanged.
            await JS.InvokeVoidAsync("cyverelLayout.observeWidth",
                ".ebook-virtual-stage", _selfRef, "OnGridHostWidthChanged");
            await UpdateGridColumnsAsync();
        }
    }

    /// <summary>
    /// Asks JavaScript for a column count and clamps it to at least 1. It reloads only on a change,
    /// and any interop failure keeps the current GridColumns, which starts at 5.
    /// </summary>
    private async Task UpdateGridColumnsAsync()
    {
        try
        {
            var columns = await JS.InvokeAsync<int>("cyverelLayout.getGridColumns",
                ".ebook-virtual-stage", 10, 0.75);
            columns = Math.Max(1, columns);
            if (columns == GridColumns) return;
            GridColumns = columns;
            await RefreshVirtualizeAsync();
        }
        catch
        {
        }
    }

    [JSInvokable]
    public async Task OnGridHostWidthChanged(double width)
    {
        // Width changes are ignored in list layout and for a zero or negative width.
        if (LayoutMode != ViewLayoutMode.Grid || width <= 0) return;
        // e.g. width 820 gives floor(5.125) = 5 columns; width 100 gives 0, clamped to 1.
        var columns = Math.Max(1, (int)Math.Floor(width / 160.0));
        if (columns == GridColumns) return;
        GridColumns = columns;
        await RefreshVirtualizeAsync();
    }

    private async Task<(IReadOnlyList<BrowseGroup> Items, int Total)> FetchGroupsAsync(
        string? search, BrowseDimension dim, string section, int count, int start)
    {
        // my-library passes no format filter because EbookLibrary takes none; doc-library gets
        // document formats and every other section gets ebook formats.
        var formats = section switch
        {
            "doc-library" => LocalBookFormatCategories.DocumentFormats,
            "my-library" => null,
            _ => LocalBookFormatCategories.EbookFormats
        };
        // A provider call after a search or parameter change recounts, and so does every call
        // until a load that Virtualize still wants has landed its count (ApplyCountIfNeeded).
        // Later page requests reuse TotalCount.
        var refreshCount = _needsCountRefresh || !_hasLoaded;

        // The service calls run through Task.Run rather than directly in the caller's context.
        return await Task.Run(async () =>
        {
            int total;
            if (refreshCount)
            {
                // doc-library and the default branch make the same call and differ only in the
                // formats chosen above.
                total = section switch
                {
                    "my-library" => await EbookLibrary.CountGroupsAsync(dim, search),
                    "doc-library" => await LocalLibrary.CountGroupsAsync(dim, search, formats),
                    _ => await LocalLibrary.CountGroupsAsync(dim, search, formats)
                };
            }
            else
            {
                total = TotalCount;
            }

            IReadOnlyList<BrowseGroup> items = section switch
            {
                "my-library" => await EbookLibrary.ListGroupsAsync(dim, search, count, start),
                "doc-library" => await LocalLibrary.ListGroupsAsync(dim, search, formats, count, start),
                _ => await LocalLibrary.ListGroupsAsync(dim, search, formats, count, start),
            };

            return (items, total);
        });
    }

    private async Task ApplyCountIfNeeded(int total, bool refreshed, CancellationToken cancellationToken)
    {
        // A load Virtualize has cancelled for a newer one leaves the count to that one.
        if (!refreshed || cancellationToken.IsCancellationRequested) return;
        // Commits the count and clears both flags, then re-renders so markup reading TotalCount
        // updates.
        TotalCount = total;
        _hasLoaded = true;
        _needsCountRefresh = false;
        await InvokeAsync(StateHasChanged);
    }

    private async ValueTask<ItemsProviderResult<BrowseGroup>> ProvideListItems(
        ItemsProviderRequest request)
    {
        var search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim();
        // The flag is read before the fetch, so ApplyCountIfNeeded knows whether the returned
        // total is fresh.
        var wasRefresh = _needsCountRefresh;
        var (items, total) = await FetchGroupsAsync(search, ParsedDimension, Section,
            request.Count, request.StartIndex);
        await ApplyCountIfNeeded(total, wasRefresh, request.CancellationToken);
        return new ItemsProviderResult<BrowseGroup>(items, total);
    }

    private async ValueTask<ItemsProviderResult<GridRow>> ProvideGridRows(
        ItemsProviderRequest request)
    {
        var search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim();
        // A grid row index maps to StartIndex × GridColumns items, e.g. with 5 columns, rows 3–6
        // fetch 20 groups starting at 15.
        var dataStart = request.StartIndex * GridColumns;
        var dataCount = request.Count * GridColumns;
        var wasRefresh = _needsCountRefresh;
        var (items, total) = await FetchGroupsAsync(search, ParsedDimension, Section,
            dataCount, dataStart);
        await ApplyCountIfNeeded(total, wasRefresh, request.CancellationToken);

        var rows = new List<GridRow>();
        // Splits the groups into rows of GridColumns; only the last row can be shorter.
        for (var i = 0; i < items.Count; i += GridColumns)
            rows.Add(new GridRow(items.Skip(i).Take(GridColumns).ToList()));

        // Ceiling division, e.g. 23 groups in 5 columns give 5 rows; 0 groups give 0 rows.
        var virtualTotal = (total + GridColumns - 1) / GridColumns;
        return new ItemsProviderResult<GridRow>(rows, virtualTotal);
    }

    /// <summary>
    /// Each call cancels and disposes the previous pending refresh, so a reload happens only after
    /// 180 ms without another change.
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
                // Set before the refresh so the next provider call recounts for the new search.
                _needsCountRefresh = true;
                // The delay finishes off the renderer, so the refresh is marshalled back through
                // InvokeAsync.
                await InvokeAsync(async () => await RefreshVirtualizeAsync());
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    private async Task RefreshVirtualizeAsync()
    {
        if (_listVirtualize != null) await _listVirtualize.RefreshDataAsync();
        if (_gridVirtualize != null) await _gridVirtualize.RefreshDataAsync();
        // RefreshDataAsync does not redraw the list, so the page draws the rows it now holds.
        StateHasChanged();
    }

    private void SetLayout(ViewLayoutMode mode)
    {
        LayoutMode = mode;
        LayoutStore.SetMode("browse-groups", mode);
        // Fire-and-forget; the stored mode is restored in OnParametersSet.
        _ = RefreshVirtualizeAsync();
    }

    private void NavigateToGroup(string value)
    {
        // The value is escaped so spaces or slashes stay within one path segment, e.g. "A/B"
        // becomes "A%2FB".
        NavStack.NavigateTo($"/{Section}/browse/{Dimension}/{Uri.EscapeDataString(value)}");
    }

    private void NavigateToGroupDetail(string value)
    {
        NavStack.NavigateTo($"/{Section}/browse/{Dimension}/{Uri.EscapeDataString(value)}/detail");
    }

    /// <summary>
    /// One virtual grid row holding up to GridColumns groups.
    /// </summary>
    private sealed record GridRow(IReadOnlyList<BrowseGroup> Items);

    private bool IsLanguageDimension => ParsedDimension == BrowseDimension.Language;

    /// <summary>
    /// Only language values go through the display helper; other dimensions show the raw value.
    /// </summary>
    private string GroupDisplayName(BrowseGroup group)
    {
        if (IsLanguageDimension)
            return LanguageDisplayHelper.ToDisplayName(group.Value);
        return group.Value;
    }

    /// <summary>
    /// For languages, the first two characters of the display name are used, unchanged in case,
    /// when the helper returns a real name that differs from the raw value. Every other case uses
    /// the text rule.
    /// </summary>
    private string GroupAvatar(BrowseGroup group)
    {
        if (IsLanguageDimension)
        {
            var displayName = LanguageDisplayHelper.ToDisplayName(group.Value);
            if (!string.IsNullOrWhiteSpace(displayName)
                && displayName != "n/a"
                && displayName != group.Value)
            {
                return displayName.Length >= 2 ? displayName[..2] : displayName;
            }
        }

        return GroupAvatarFromText(group.Value);
    }

    /// <summary>
    /// e.g. "jane doe" gives "JD", "Tolstoy" gives "TO", "x" gives "X", and blank gives "?".
    /// </summary>
    private static string GroupAvatarFromText(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "?";

        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1)
            return parts[0].Length >= 2 ? parts[0][..2].ToUpperInvariant() : parts[0].ToUpperInvariant();
        return string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    /// <summary>
    /// Looks the key up for the culture that is current at render time.
    /// </summary>
    private string T(string key) => AppTranslations.Get(Locale.CultureName, key);

    protected override void OnInitialized()
    {
        // Re-renders on a locale change; Dispose removes this handler.
        Locale.Changed += HandleLocaleChanged;
    }

    private void HandleLocaleChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The unobserve call is not awaited, and only exceptions thrown synchronously are caught;
    /// disposing _selfRef last stops JavaScript from calling back into this page.
    /// </summary>
    public void Dispose()
    {
        Locale.Changed -= HandleLocaleChanged;
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        try { _ = JS.InvokeVoidAsync("cyverelLayout.unobserveWidth", ".ebook-virtual-stage"); } catch { }
        _selfRef?.Dispose();
    }
}
