/*
 * Shows the signed-in user's e-book library as a searchable, virtualized list or grid, with
 * favorites, user collections and cover thumbnails. Book and favorite data load off the render
 * thread in LoadPageDataAsync, which then starts cover extraction, collection loading and the
 * deduplication index as fire-and-forget tasks. Every view reads the same pipeline: Books is
 * narrowed by the query filter, the search text and the dedup hidden set in FilteredBooks, then
 * paged by ProvideListItems or ProvideGridRows. Any change to that pipeline's inputs has to call
 * RefreshVirtualizedAsync, because the Virtualize components only ask their providers again when
 * told to. Locale, user and sync events re-render the page or reload its data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using NextUI.Blazor.Components;
using NextUI.Blazor.Services;
using CyveRel.Ebook.Core;
using CyveRel.Services;
using CyveRel.Services.Ebook;
using CyveRel.Services.Ebook.Similarity;

namespace CyveRel.Components.Pages;

/// <summary>
/// Routed page component for the library view; it implements IDisposable so that the service event
/// subscriptions made in OnInitialized and the JavaScript width observer set up on first render are
/// released.
/// </summary>
[Route("/my-library")]
public class MyLibrary : ComponentBase, IDisposable
{
    /// <summary>
    /// Source of sync results; HandleSyncStateChanged reloads the library after each newer
    /// successful sync.
    /// </summary>
    [Inject]
    private NextUI.Core.Sync.ISyncStatusService SyncStatus { get; set; } = default!;

    /// <summary>
    /// Raises UserSwitched, after which all per-user state on this page is cleared and reloaded.
    /// </summary>
    [Inject]
    private IUserSessionService UserSession { get; set; } = default!;

    [Inject]
    private IReaderNavigationService ReaderNav { get; set; } = default!;

    [Inject]
    private NextUI.Core.ILocaleState Locale { get; set; } = default!;

    [Inject]
    private IFavoriteStore FavoriteStore { get; set; } = default!;

    [Inject]
    private ICollectionService CollectionService { get; set; } = default!;

    /// <summary>
    /// Persists the list/grid choice under the "my-library" key so the page reopens in the same
    /// layout.
    /// </summary>
    [Inject]
    private LayoutModeStore LayoutStore { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Used for in-app navigation to the book info page instead of NavigationManager.
    /// </summary>
    [Inject]
    private INavStackService NavStack { get; set; } = default!;

    [Inject]
    private Microsoft.AspNetCore.Components.NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Supplies the deduplication index whose sets hide books and drive the multi-version and
    /// bundle badges.
    /// </summary>
    [Inject]
    private IBookSimilarityService SimilarityService { get; set; } = default!;

    /// <summary>
    /// Supplies the full book list that every filter and view on this page starts from.
    /// </summary>
    [Inject]
    private IEbookLibraryService LibraryService { get; set; } = default!;

    /// <summary>
    /// Bound from the "filter" query string; BaseBooks treats "recent" and "favorites" specially
    /// and shows all books for any other value, including null.
    /// </summary>
    [SupplyParameterFromQuery(Name = "filter")]
    public string Filter { get; set; }

    /// <summary>
    /// Page-local layout enum; it is mapped to and from the shared ViewLayoutMode when reading or
    /// writing LayoutStore.
    /// </summary>
    private enum DisplayMode { List, Grid }

    /// <summary>
    /// Unfiltered books of the current user; replaced as a whole on each load and emptied when the
    /// user switches.
    /// </summary>
    private List<BookRecord> Books { get; set; } = new();
    /// <summary>
    /// Favorite book ids, refreshed from FavoriteStore after every toggle so the star state matches
    /// the store.
    /// </summary>
    private IReadOnlySet<string> FavoriteIds { get; set; } = new HashSet<string>();
    /// <summary>
    /// Free-text search applied to title and author; an empty or whitespace value disables the
    /// search filter.
    /// </summary>
    private string SearchText { get; set; } = string.Empty;
    /// <summary>
    /// Current layout; decides which Virtualize is rendered and which captured reference
    /// RefreshVirtualizedAsync refreshes.
    /// </summary>
    private DisplayMode LayoutMode { get; set; }
    /// <summary>
    /// Number of books per grid row; it sets both the CSS column template and the chunk size in
    /// ProvideGridRows, so both change together.
    /// </summary>
    private int GridColumns { get; set; } = 5;
    /// <summary>
    /// Cover image path per book id. A key with a null value means the book was already tried and
    /// has no usable cover, so ExtractCoversIncrementalAsync skips every id already present, not
    /// only those with a path.
    /// </summary>
    private readonly Dictionary<string, string?> _coverPaths = new();

    // Virtualization references
    private Virtualize<BookRecord>? _listVirtualize;
    /// <summary>
    /// Captured Virtualize instances for the two layouts; only the one for the current LayoutMode
    /// is refreshed, so a stale reference from the other layout is never used.
    /// </summary>
    private Virtualize<BookRow>? _gridVirtualize;
    /// <summary>
    /// Handle passed to JavaScript so the width observer can call OnGridHostWidthChanged; created
    /// on first render and disposed in Dispose.
    /// </summary>
    private DotNetObjectReference<MyLibrary>? _selfRef;
    /// <summary>
    /// Filter value the current data was loaded for; OnParametersSet compares against it to skip
    /// redundant reloads.
    /// </summary>
    private string _lastFilter;
    /// <summary>
    /// Incremented at the start of every load; a load whose captured number no longer matches has
    /// been superseded and discards its results.
    /// </summary>
    private int _loadVersion;

    // Collection state
    private bool ShowCreateCollection { get; set; }
    /// <summary>
    /// Name typed into the create-collection dialog; blank names are rejected by
    /// CreateCollectionAsync.
    /// </summary>
    private string NewCollectionName { get; set; } = string.Empty;
    /// <summary>
    /// Default colour for a new collection; restored after both cancel and successful creation.
    /// </summary>
    private string NewCollectionColor { get; set; } = "#4CAF50";
    /// <summary>
    /// Only collections of kind User, shown as checkboxes in the add-to-collection dialog.
    /// </summary>
    private List<BookCollection> UserCollections { get; set; } = new();
    /// <summary>
    /// Book the add-to-collection dialog is currently editing; null until a menu item sets it.
    /// </summary>
    private string? CollectionPickerBookId { get; set; }
    private bool ShowCollectionPickerDialog { get; set; }

    /// <summary>
    /// Builds the page markup: header with counts, layout toggle, search and menu; a body that
    /// shows a spinner, an empty card, or one of the two virtualized views; and the two collection
    /// dialogs. The integer passed to each builder call is a sequence number that Blazor's diff
    /// uses to match frames between renders, so each call keeps its own fixed number.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
        __builder.OpenComponent<NextUI.Blazor.Components.SxPageTitle>(0);
        // The browser title and the visible heading both use the localized MyLibrary.Title text.
        __builder.AddComponentParameter(1, "Title", T("MyLibrary.Title"));
        __builder.CloseComponent();
        __builder.AddMarkupContent(2, "\n\n");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "my-library-page");
        __builder.AddAttribute(5, "b-ddtjf4g6rw");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "booklist-header");
        __builder.AddAttribute(8, "b-ddtjf4g6rw");
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "booklist-header-row");
        __builder.AddAttribute(11, "b-ddtjf4g6rw");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "booklist-title-group");
        __builder.AddAttribute(14, "b-ddtjf4g6rw");
        __builder.OpenElement(15, "h1");
        __builder.AddAttribute(16, "b-ddtjf4g6rw");
        __builder.AddContent(17, T("MyLibrary.Title"));
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\n                ");
        __builder.OpenElement(19, "p");
        __builder.AddAttribute(20, "b-ddtjf4g6rw");
        __builder.AddContent(21, T("Common.Total"));
        __builder.AddContent(22, " ");
        // Total counts every loaded book, while the filtered figure comes from FilteredBooks and
        // so also excludes search misses and dedup-hidden books; with 40 books and 3 hidden, no
        // search and no filter, this reads 40 and 37.
        __builder.AddContent(23, TotalCount);
        __builder.AddContent(24, " | ");
        __builder.AddContent(25, T("Common.Filtered"));
        __builder.AddContent(26, " ");
        __builder.AddContent(27, FilteredBooks.Count);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\n            ");
        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "booklist-controls");
        __builder.AddAttribute(31, "b-ddtjf4g6rw");
        __builder.OpenElement(32, "div");
        __builder.AddAttribute(33, "class", "layout-toggle-group");
        __builder.AddAttribute(34, "b-ddtjf4g6rw");
        __builder.OpenElement(35, "button");
        // Only the button matching the current layout gets the active class; the other
        // concatenates null and keeps just the base class.
        __builder.AddAttribute(36, "class", "layout-icon-button " + (LayoutMode == DisplayMode.List ? "active" : null));
        __builder.AddAttribute(37, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { SetLayout(DisplayMode.List); }));
        __builder.AddAttribute(38, "title", T("Common.ListMode"));
        __builder.AddAttribute(39, "b-ddtjf4g6rw");
        __builder.AddMarkupContent(40, "<span class=\"layout-icon-list\" b-ddtjf4g6rw></span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(41, "\n                    ");
        __builder.OpenElement(42, "button");
        __builder.AddAttribute(43, "class", "layout-icon-button " + (LayoutMode == DisplayMode.Grid ? "active" : null));
        __builder.AddAttribute(44, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { SetLayout(DisplayMode.Grid); }));
        __builder.AddAttribute(45, "title", T("Common.GridMode"));
        __builder.AddAttribute(46, "b-ddtjf4g6rw");
        __builder.AddMarkupContent(47, "<span class=\"layout-icon-grid\" b-ddtjf4g6rw></span>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(48, "\n                ");
        __builder.OpenComponent<NextUI.Blazor.Components.SxSearch>(49);
        __builder.AddComponentParameter(50, "Placeholder", T("Common.SearchPlaceholder"));
        __builder.AddComponentParameter(51, "Value", SearchText);
        // The search box reports every new value here; storing it alone would not update the list,
        // so OnSearchChanged refreshes the virtualized data.
        __builder.AddComponentParameter(52, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, __value => { SearchText = __value; OnSearchChanged(); }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(53, "\n                ");
        __builder.OpenComponent<NextUI.Blazor.Components.SxMenuButton>(54);
        __builder.AddComponentParameter(55, "TriggerIcon", "ellipsis-vertical");
        __builder.AddComponentParameter(56, "TriggerAppearance", NextUI.Blazor.Components.ButtonAppearance.Ghost);
        __builder.AddAttribute(57, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<NextUI.Blazor.Components.SxMenuItem>(58);
            __builder2.AddComponentParameter(59, "Text", T("Common.NewCollection"));
            __builder2.AddComponentParameter(60, "Icon", "plus");
            // The header menu holds one entry, which opens the create-collection dialog.
            __builder2.AddComponentParameter(61, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new System.Action(OpenCreateCollectionDialog)));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(62, "\n\n    ");
        __builder.OpenElement(63, "div");
        __builder.AddAttribute(64, "class", "booklist-body");
        __builder.AddAttribute(65, "b-ddtjf4g6rw");
        // Loading takes priority over everything else, so an empty library only shows the no-books
        // card after a load finishes.
        if (_loading) {
            __builder.OpenElement(66, "div");
            __builder.AddAttribute(67, "class", "loading-stage");
            __builder.AddAttribute(68, "b-ddtjf4g6rw");
            __builder.AddMarkupContent(69, "<div class=\"loading-spinner\" b-ddtjf4g6rw></div>\n                ");
            __builder.OpenElement(70, "p");
            __builder.AddAttribute(71, "class", "loading-text");
            __builder.AddAttribute(72, "b-ddtjf4g6rw");
            __builder.AddContent(73, T("Common.Loading"));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (FilteredBooks.Count == 0) {
            // Shown whenever FilteredBooks is empty, which covers an empty library, a search with
            // no match and a filter with no books.
            __builder.OpenComponent<NextUI.Blazor.Components.SxCard>(74);
            __builder.AddAttribute(75, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(76, "p");
                __builder2.AddAttribute(77, "b-ddtjf4g6rw");
                __builder2.AddContent(78, T("MyLibrary.NoBooks"));
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }
        else if (LayoutMode == DisplayMode.List) {
            // The list view pulls its items through ProvideListItems rather than a fixed
            // collection, so it re-queries only on scroll or RefreshDataAsync.
            Microsoft.AspNetCore.Components.Web.Virtualization.ItemsProviderDelegate<BookRecord> listItemsProvider = ProvideListItems;

            // Template for one list entry: cover button, title, author, last-opened time and an
            // action menu.
            Microsoft.AspNetCore.Components.RenderFragment<BookRecord> listItemContent = (book) => __builder2 =>
            {
                __builder2.OpenComponent<NextUI.Blazor.Components.SxCard>(83);
                __builder2.AddAttribute(84, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(85, "div");
                    __builder3.AddAttribute(86, "class", "my-library-list-item");
                    __builder3.AddAttribute(87, "b-ddtjf4g6rw");
                    __builder3.OpenElement(88, "button");
                    __builder3.AddAttribute(89, "class", "my-library-cover");
                    // Clicking the cover opens book info, whereas clicking the title continues
                    // reading.
                    __builder3.AddAttribute(90, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { OpenBookInfo(book.Id); }));
                    __builder3.AddAttribute(91, "b-ddtjf4g6rw");
                    __builder3.OpenComponent<CyveRel.Components.Pages.LocalBookCover>(92);
                    __builder3.AddComponentParameter(93, "CoverImagePath", GetCoverPath(book.Id));
                    __builder3.AddComponentParameter(94, "CssClass", "cover-img");
                    __builder3.AddComponentParameter(95, "FallbackClass", "cover-fallback");
                    __builder3.AddComponentParameter(96, "FallbackText", CoverGlyph(book));
                    // Badge flags read from the dedup index; until the background index arrives
                    // they stay false because the index starts as Empty.
                    __builder3.AddComponentParameter(97, "IsMultiVersion", _dedupIndex.MultiVersionBookIds.Contains(book.Id));
                    __builder3.AddComponentParameter(98, "IsBundleParent", _dedupIndex.BundleParentBookIds.Contains(book.Id));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(99, "\n                            ");
                    __builder3.OpenElement(100, "div");
                    __builder3.AddAttribute(101, "class", "my-library-meta");
                    __builder3.AddAttribute(102, "b-ddtjf4g6rw");
                    __builder3.OpenElement(103, "button");
                    __builder3.AddAttribute(104, "class", "ebook-title-link");
                    // The title button opens the reader at the saved position via ContinueAsync.
                    __builder3.AddAttribute(105, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ContinueAsync(book.Id)));
                    __builder3.AddAttribute(106, "b-ddtjf4g6rw");
                    __builder3.AddContent(107, book.Title);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(108, "\n                                ");
                    __builder3.OpenElement(109, "div");
                    __builder3.AddAttribute(110, "b-ddtjf4g6rw");
                    // Blank or whitespace author text is replaced with a localized unknown-author
                    // label.
                    __builder3.AddContent(111, string.IsNullOrWhiteSpace(book.Author) ? T("Common.UnknownAuthor") : book.Author);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(112, "\n                                ");
                    __builder3.OpenElement(113, "div");
                    __builder3.AddAttribute(114, "b-ddtjf4g6rw");
                    __builder3.AddContent(115, T("Common.LastOpened"));
                    __builder3.AddContent(116, " ");
                    // Shows the last-opened time converted to local time in the short general
                    // date-time format, or a localized never label when the book has not been
                    // opened.
                    __builder3.AddContent(117, (book.LastOpenedAt?.ToLocalTime().ToString("g")) ?? T("Common.Never"));
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(118, "\n                            ");
                    __builder3.OpenElement(119, "div");
                    __builder3.AddAttribute(120, "class", "list-item-actions");
                    __builder3.AddAttribute(121, "b-ddtjf4g6rw");
                    __builder3.OpenElement(122, "button");
                    __builder3.AddAttribute(123, "class", "star-icon-btn " + (FavoriteIds.Contains(book.Id) ? "starred" : ""));
                    __builder3.AddAttribute(124, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleFavoriteAsync(book.Id)));
                    // Keeps the star click from bubbling to enclosing elements, so toggling a
                    // favorite triggers no other click handler.
                    __builder3.AddEventStopPropagationAttribute(125, "onclick", true);
                    __builder3.AddAttribute(126, "title", FavoriteIds.Contains(book.Id) ? T("Common.RemoveFromFavorites") : T("Common.AddToFavorites"));
                    __builder3.AddAttribute(127, "b-ddtjf4g6rw");
                    __builder3.OpenElement(128, "i");
                    __builder3.AddAttribute(129, "class", (FavoriteIds.Contains(book.Id) ? "fa-solid" : "fa-regular") + " fa-star");
                    __builder3.AddAttribute(130, "b-ddtjf4g6rw");
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(131, "\n                                ");
                    __builder3.OpenComponent<NextUI.Blazor.Components.SxMenuButton>(132);
                    __builder3.AddComponentParameter(133, "TriggerIcon", "ellipsis-vertical");
                    __builder3.AddComponentParameter(134, "TriggerAppearance", NextUI.Blazor.Components.ButtonAppearance.Ghost);
                    __builder3.AddAttribute(135, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<NextUI.Blazor.Components.SxMenuItem>(136);
                        __builder4.AddComponentParameter(137, "Text", FavoriteIds.Contains(book.Id) ? T("Common.RemoveFromFavorites") : T("Common.AddToFavorites"));
                        __builder4.AddComponentParameter(138, "Icon", "star");
                        __builder4.AddComponentParameter(139, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => ToggleFavoriteAsync(book.Id)));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(140, "\n                                    ");
                        __builder4.OpenComponent<NextUI.Blazor.Components.SxDivider>(141);
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(142, "\n                                    ");
                        __builder4.OpenComponent<NextUI.Blazor.Components.SxMenuItem>(143);
                        __builder4.AddComponentParameter(144, "Text", T("Common.AddToCollection"));
                        __builder4.AddComponentParameter(145, "Icon", "folder-plus");
                        __builder4.AddComponentParameter(146, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => OpenCollectionPickerFor(book.Id)));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(147, "\n                                    ");
                        __builder4.OpenComponent<NextUI.Blazor.Components.SxDivider>(148);
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(149, "\n                                    ");
                        __builder4.OpenComponent<NextUI.Blazor.Components.SxMenuItem>(150);
                        // The reading menu item label depends on whether the book has been opened
                        // before; both labels run the same ContinueAsync.
                        __builder4.AddComponentParameter(151, "Text", book.LastOpenedAt.HasValue ? T("Common.ContinueReading") : T("Common.Read"));
                        __builder4.AddComponentParameter(152, "Icon", "book-open");
                        __builder4.AddComponentParameter(153, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => ContinueAsync(book.Id)));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(154, "\n                                    ");
                        __builder4.OpenComponent<NextUI.Blazor.Components.SxDivider>(155);
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(156, "\n                                    ");
                        __builder4.OpenComponent<NextUI.Blazor.Components.SxMenuItem>(157);
                        __builder4.AddComponentParameter(158, "Text", T("Common.BookInfo"));
                        __builder4.AddComponentParameter(159, "Icon", "circle-info");
                        __builder4.AddComponentParameter(160, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => OpenBookInfo(book.Id)));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }));
                __builder2.CloseComponent();
            };

            // Shape shown by Virtualize for rows whose data has not arrived yet; its blocks mirror
            // the cover and three text lines of a real entry.
            Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Web.Virtualization.PlaceholderContext> listPlaceholder = (book) => __builder2 =>
            {
                __builder2.AddMarkupContent(162, "<div class=\"my-library-list-item\" b-ddtjf4g6rw><div class=\"ph\" style=\"width:4.5rem;height:6rem;border-radius:var(--sx-radius-md,0.5rem)\" b-ddtjf4g6rw></div>\n                        <div class=\"my-library-meta\" b-ddtjf4g6rw><div class=\"ph\" style=\"width:60%;height:1em\" b-ddtjf4g6rw></div>\n                            <div class=\"ph\" style=\"width:35%;height:0.85em\" b-ddtjf4g6rw></div>\n                            <div class=\"ph\" style=\"width:45%;height:0.85em\" b-ddtjf4g6rw></div></div></div>");
            };

            // Stores the list Virtualize instance so RefreshVirtualizedAsync can call
            // RefreshDataAsync on it.
            System.Action<Virtualize<BookRecord>> captureList = __value => _listVirtualize = __value;

            __builder.OpenComponent<Virtualize<BookRecord>>(79);
            __builder.AddComponentParameter(80, "ItemsProvider", listItemsProvider);
            // Virtualize uses ItemSize as its estimated item height in pixels to size the scroll
            // area before items are measured.
            __builder.AddComponentParameter(81, "ItemSize", 116f);
            __builder.AddComponentParameter(82, "ItemContent", listItemContent);
            __builder.AddComponentParameter(161, "Placeholder", listPlaceholder);
            __builder.AddComponentReferenceCapture(163, __value => captureList((Virtualize<BookRecord>)__value));
            __builder.CloseComponent();
        } else {
            // The grid virtualizes whole rows, not single books, so scrolling and paging count
            // rows of GridColumns books.
            Microsoft.AspNetCore.Components.Web.Virtualization.ItemsProviderDelegate<BookRow> gridItemsProvider = ProvideGridRows;

            Microsoft.AspNetCore.Components.RenderFragment<BookRow> gridItemContent = (row) => __builder2 =>
            {
                __builder2.OpenElement(168, "div");
                __builder2.AddAttribute(169, "class", "ebook-grid-row");
                // Each row carries its own column template so every row lines up with the chunk
                // size used to build it.
                __builder2.AddAttribute(170, "style", GridTemplateStyle);
                __builder2.AddAttribute(171, "b-ddtjf4g6rw");
                // The last row may hold fewer books than GridColumns; the template still reserves
                // all columns, leaving the trailing ones empty.
                foreach (var book in row.Items)
                {
                    __builder2.OpenComponent<NextUI.Blazor.Components.SxCard>(172);
                    __builder2.AddAttribute(173, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenElement(174, "div");
                        __builder3.AddAttribute(175, "class", "ebook-grid-item");
                        __builder3.AddAttribute(176, "b-ddtjf4g6rw");
                        __builder3.OpenElement(177, "div");
                        __builder3.AddAttribute(178, "class", "ebook-grid-cover-wrap");
                        __builder3.AddAttribute(179, "b-ddtjf4g6rw");
                        __builder3.OpenElement(180, "button");
                        __builder3.AddAttribute(181, "class", "ebook-grid-cover");
                        __builder3.AddAttribute(182, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { OpenBookInfo(book.Id); }));
                        __builder3.AddAttribute(183, "b-ddtjf4g6rw");
                        __builder3.OpenComponent<CyveRel.Components.Pages.LocalBookCover>(184);
                        __builder3.AddComponentParameter(185, "CoverImagePath", GetCoverPath(book.Id));
                        __builder3.AddComponentParameter(186, "CssClass", "cover-img");
                        __builder3.AddComponentParameter(187, "FallbackClass", "cover-fallback");
                        __builder3.AddComponentParameter(188, "FallbackText", CoverGlyph(book));
                        __builder3.AddComponentParameter(189, "IsMultiVersion", _dedupIndex.MultiVersionBookIds.Contains(book.Id));
                        __builder3.AddComponentParameter(190, "IsBundleParent", _dedupIndex.BundleParentBookIds.Contains(book.Id));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(191, "\n                                    ");
                        __builder3.OpenElement(192, "div");
                        __builder3.AddAttribute(193, "class", "grid-overlay-actions " + (FavoriteIds.Contains(book.Id) ? "has-starred" : ""));
                        __builder3.AddAttribute(194, "b-ddtjf4g6rw");
                        __builder3.OpenElement(195, "button");
                        __builder3.AddAttribute(196, "class", "grid-action-btn " + (FavoriteIds.Contains(book.Id) ? "starred" : ""));
                        __builder3.AddAttribute(197, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleFavoriteAsync(book.Id)));
                        __builder3.AddEventStopPropagationAttribute(198, "onclick", true);
                        __builder3.AddAttribute(199, "title", FavoriteIds.Contains(book.Id) ? T("Common.RemoveFromFavorites") : T("Common.AddToFavorites"));
                        __builder3.AddAttribute(200, "b-ddtjf4g6rw");
                        __builder3.OpenElement(201, "i");
                        __builder3.AddAttribute(202, "class", (FavoriteIds.Contains(book.Id) ? "fa-solid" : "fa-regular") + " fa-star");
                        __builder3.AddAttribute(203, "b-ddtjf4g6rw");
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(204, "\n                                        ");
                        __builder3.OpenComponent<NextUI.Blazor.Components.SxMenuButton>(205);
                        __builder3.AddComponentParameter(206, "TriggerIcon", "ellipsis-vertical");
                        __builder3.AddComponentParameter(207, "TriggerAppearance", NextUI.Blazor.Components.ButtonAppearance.Ghost);
                        __builder3.AddComponentParameter(208, "CssClass", "grid-menu-overlay");
                        __builder3.AddAttribute(209, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<NextUI.Blazor.Components.SxMenuItem>(210);
                            // The grid menu uses shorter star and unstar labels than the list menu
                            // for the same toggle.
                            __builder4.AddComponentParameter(211, "Text", FavoriteIds.Contains(book.Id) ? T("Common.Unstar") : T("Common.Star"));
                            __builder4.AddComponentParameter(212, "Icon", "star");
                            __builder4.AddComponentParameter(213, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => ToggleFavoriteAsync(book.Id)));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(214, "\n                                            ");
                            __builder4.OpenComponent<NextUI.Blazor.Components.SxDivider>(215);
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(216, "\n                                            ");
                            __builder4.OpenComponent<NextUI.Blazor.Components.SxMenuItem>(217);
                            __builder4.AddComponentParameter(218, "Text", T("Common.AddToCollection"));
                            __builder4.AddComponentParameter(219, "Icon", "folder-plus");
                            __builder4.AddComponentParameter(220, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => OpenCollectionPickerFor(book.Id)));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(221, "\n                                            ");
                            __builder4.OpenComponent<NextUI.Blazor.Components.SxDivider>(222);
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(223, "\n                                            ");
                            __builder4.OpenComponent<NextUI.Blazor.Components.SxMenuItem>(224);
                            __builder4.AddComponentParameter(225, "Text", book.LastOpenedAt.HasValue ? T("Common.ContinueReading") : T("Common.Read"));
                            __builder4.AddComponentParameter(226, "Icon", "book-open");
                            __builder4.AddComponentParameter(227, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => ContinueAsync(book.Id)));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(228, "\n                                            ");
                            __builder4.OpenComponent<NextUI.Blazor.Components.SxDivider>(229);
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(230, "\n                                            ");
                            __builder4.OpenComponent<NextUI.Blazor.Components.SxMenuItem>(231);
                            __builder4.AddComponentParameter(232, "Text", T("Common.BookInfo"));
                            __builder4.AddComponentParameter(233, "Icon", "circle-info");
                            __builder4.AddComponentParameter(234, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => OpenBookInfo(book.Id)));
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(235, "\n                                ");
                        __builder3.OpenElement(236, "button");
                        __builder3.AddAttribute(237, "class", "ebook-grid-title");
                        __builder3.AddAttribute(238, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ContinueAsync(book.Id)));
                        __builder3.AddAttribute(239, "b-ddtjf4g6rw");
                        __builder3.AddContent(240, book.Title);
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }));
                    __builder2.CloseComponent();
                }
                __builder2.CloseElement();
            };

            // Stores the grid Virtualize instance for RefreshVirtualizedAsync, in the same way the
            // list capture does.
            System.Action<Virtualize<BookRow>> captureGrid = __value => _gridVirtualize = __value;

            __builder.OpenComponent<Virtualize<BookRow>>(164);
            __builder.AddComponentParameter(165, "ItemsProvider", gridItemsProvider);
            // Estimated row height in pixels that Virtualize uses for grid rows before measuring
            // them.
            __builder.AddComponentParameter(166, "ItemSize", 280f);
            __builder.AddComponentParameter(167, "ItemContent", gridItemContent);
            __builder.AddComponentReferenceCapture(241, __value => captureGrid((Virtualize<BookRow>)__value));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(242, "\n\n");
        // Dialog for a new user collection; its visibility is two-way bound to
        // ShowCreateCollection so closing it from the dialog itself also updates the flag.
        __builder.OpenComponent<NextUI.Blazor.Components.SxDialog>(243);
        __builder.AddComponentParameter(244, "Title", T("Common.NewCollection"));
        __builder.AddComponentParameter(245, "Width", "400px");
        __builder.AddComponentParameter(246, "Visible", ShowCreateCollection);
        __builder.AddComponentParameter(247, "VisibleChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, __value => ShowCreateCollection = __value));
        __builder.AddAttribute(248, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(249, "div");
            __builder2.AddAttribute(250, "class", "create-collection-form");
            __builder2.AddAttribute(251, "b-ddtjf4g6rw");
            __builder2.OpenElement(252, "label");
            __builder2.AddAttribute(253, "b-ddtjf4g6rw");
            __builder2.AddContent(254, T("Common.Name"));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(255, "\n            ");
            __builder2.OpenElement(256, "input");
            __builder2.AddAttribute(257, "placeholder", T("Common.CollectionName"));
            __builder2.AddAttribute(258, "value", BindConverter.FormatValue(NewCollectionName));
            // The name is bound on the change event, so it is written when the input commits
            // rather than on every keystroke.
            __builder2.AddAttribute(259, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => NewCollectionName = __value, NewCollectionName));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.AddAttribute(260, "b-ddtjf4g6rw");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(261, "\n            ");
            __builder2.OpenElement(262, "label");
            __builder2.AddAttribute(263, "b-ddtjf4g6rw");
            __builder2.AddContent(264, T("Common.Color"));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(265, "\n            ");
            __builder2.OpenElement(266, "input");
            __builder2.AddAttribute(267, "type", "color");
            __builder2.AddAttribute(268, "value", BindConverter.FormatValue(NewCollectionColor));
            // The colour picker writes its value through the same binder pattern.
            __builder2.AddAttribute(269, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => NewCollectionColor = __value, NewCollectionColor));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.AddAttribute(270, "b-ddtjf4g6rw");
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(271, "Footer", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<NextUI.Blazor.Components.SxButton>(272);
            __builder2.AddComponentParameter(273, "Appearance", NextUI.Blazor.Components.ButtonAppearance.Secondary);
            // Cancel resets name and colour so the next opening starts from the defaults.
            __builder2.AddComponentParameter(274, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelCreateCollection));
            __builder2.AddAttribute(275, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(276, T("Common.Cancel"));
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(277, "\n        ");
            __builder2.OpenComponent<NextUI.Blazor.Components.SxButton>(278);
            __builder2.AddComponentParameter(279, "Appearance", NextUI.Blazor.Components.ButtonAppearance.Primary);
            // Create does nothing for a blank name and leaves the dialog open.
            __builder2.AddComponentParameter(280, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CreateCollectionAsync));
            __builder2.AddAttribute(281, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(282, T("Common.Create"));
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(283, "\n\n");
        // Dialog listing every user collection with a checkbox showing whether the selected book
        // belongs to it.
        __builder.OpenComponent<NextUI.Blazor.Components.SxDialog>(284);
        __builder.AddComponentParameter(285, "Title", T("Common.AddToCollection"));
        __builder.AddComponentParameter(286, "Width", "400px");
        __builder.AddComponentParameter(287, "Visible", ShowCollectionPickerDialog);
        __builder.AddComponentParameter(288, "VisibleChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, __value => ShowCollectionPickerDialog = __value));
        __builder.AddAttribute(289, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            foreach (var col in UserCollections)
            {
                // With no selected book every box renders unchecked.
                bool isInCol = CollectionPickerBookId != null && col.BookIds.Contains(CollectionPickerBookId);
                __builder2.OpenElement(290, "div");
                __builder2.AddAttribute(291, "class", "collection-pick-item");
                __builder2.AddAttribute(292, "b-ddtjf4g6rw");
                __builder2.OpenElement(293, "label");
                __builder2.AddAttribute(294, "class", "collection-check-label");
                __builder2.AddAttribute(295, "b-ddtjf4g6rw");
                __builder2.OpenElement(296, "input");
                __builder2.AddAttribute(297, "type", "checkbox");
                __builder2.AddAttribute(298, "checked", isInCol);
                // The checkbox change value is cast to bool, and the toggle uses the book id
                // stored when the dialog was opened.
                __builder2.AddAttribute(299, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (e) => ToggleCollectionFromPickerAsync(CollectionPickerBookId, col.Id, (bool)e.Value)));
                __builder2.AddAttribute(300, "b-ddtjf4g6rw");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(301, "\n                    ");
                __builder2.OpenElement(302, "span");
                __builder2.AddAttribute(303, "b-ddtjf4g6rw");
                __builder2.AddContent(304, col.Name);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }));
        __builder.AddAttribute(305, "Footer", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<NextUI.Blazor.Components.SxButton>(306);
            // Done only hides the dialog; each checkbox change has already been saved.
            __builder2.AddComponentParameter(307, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowCollectionPickerDialog = false));
            __builder2.AddAttribute(308, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(309, T("Common.Done"));
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
    /// <summary>
    /// Counts all loaded books, before any filter, search or dedup hiding.
    /// </summary>
    private int TotalCount => Books.Count;

    /// <summary>
    /// First filtering stage, chosen by the query filter. For "recent" only books with a
    /// last-opened time remain, for "favorites" only ids in FavoriteIds, and any other value
    /// returns Books itself.
    /// </summary>
    private List<BookRecord> BaseBooks
    {
        get
        {
            return Filter switch
            {
                "recent" => Books.Where(b => b.LastOpenedAt.HasValue).ToList(),
                "favorites" => Books.Where(x => FavoriteIds.Contains(x.Id)).ToList(),
                _ => Books
            };
        }
    }

    /// <summary>
    /// Final visible list: the filter result, narrowed by search, minus ids the dedup index hides.
    /// It is rebuilt on every read, so each provider call and each render recomputes it from
    /// current state.
    /// </summary>
    private List<BookRecord> FilteredBooks => FilterBySearch(BaseBooks)
        .Where(b => !_dedupIndex.HiddenBookIds.Contains(b.Id))
        .ToList();

    /// <summary>
    /// Turns the column count into a CSS grid template; with GridColumns 5 it yields
    /// "grid-template-columns: repeat(5, minmax(0, 1fr));".
    /// </summary>
    private string GridTemplateStyle => $"grid-template-columns: repeat({GridColumns}, minmax(0, 1fr));";
    /// <summary>
    /// Starts as Empty so the badge lookups and hidden-book filtering work before the background
    /// index has loaded.
    /// </summary>
    private CyveRel.Services.Ebook.Similarity.DeduplicationIndex _dedupIndex = CyveRel.Services.Ebook.Similarity.DeduplicationIndex.Empty;
    /// <summary>
    /// Starts true so the first render shows the spinner instead of an empty-library card.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Subscribes to locale, user-switch and sync events, which Dispose removes again, and restores
    /// the saved layout, falling back to List for anything not stored as Grid.
    /// </summary>
    protected override void OnInitialized()
    {
        Locale.Changed += HandleLocaleChanged;
        UserSession.UserSwitched += HandleUserSwitched;
        SyncStatus.StateChanged += HandleSyncStateChanged;
        LayoutMode = LayoutStore.GetMode("my-library") == ViewLayoutMode.Grid ? DisplayMode.Grid : DisplayMode.List;
    }

    /// <summary>
    /// Reloads only when the filter changed or no books are loaded yet; an empty library therefore
    /// reloads on each parameter set. The load is started without awaiting so parameter handling
    /// returns at once.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_lastFilter == Filter && Books.Count > 0) return;
        _lastFilter = Filter;
        _ = LoadPageDataAsync();
    }

    /// <summary>
    /// Loads books and favorites, publishes them, then starts the secondary background work. Each
    /// call takes a new version number; for example, if load 1 is still fetching when a user switch
    /// starts load 2, load 1 sees the counter at 2 and drops its results.
    /// </summary>
    private async Task LoadPageDataAsync()
    {
        int loadVersion = Interlocked.Increment(ref _loadVersion);
        _loading = true;
        // Renders the spinner before the fetch begins; InvokeAsync keeps the render on the
        // component's dispatcher.
        await InvokeAsync(StateHasChanged);

        try
        {
            // Both fetches run inside Task.Run so the service calls happen off the render thread;
            // favorites are fetched only after the book list has arrived.
            var (books, favs) = await Task.Run(async () =>
            {
                var bks = await LibraryService.ListBooksAsync();
                var fvs = await FavoriteStore.GetFavoritesAsync();
                return (bks.ToList(), fvs);
            });
            // A newer load has started meanwhile, so these results are discarded.
            if (loadVersion != _loadVersion)
                return;

            Books = books;
            FavoriteIds = favs;
            _loading = false;
            // Renders the new data and then refreshes whichever Virtualize is active, so it asks
            // its provider again against the new Books.
            await InvokeAsync(async () =>
            {
                StateHasChanged();
                await RefreshVirtualizedAsync();
            });

            // Cover extraction, collection loading and the dedup index are not awaited, so the
            // list appears before any of them finishes.
            _ = ExtractCoversIncrementalAsync();
            _ = LoadUserCollectionsAsync();

            // Dedup index computed in background
            _ = Task.Run(async () =>
            {
                try
                {
                    // When the index arrives it replaces the Empty one and a refresh re-filters
                    // hidden books and updates badges; if it fails, the previous index stays in
                    // place.
                    var index = await SimilarityService.GetDeduplicationIndexAsync();
                    _dedupIndex = index;
                    await RefreshVirtualizedAsync();
                }
                catch { }
            });
        }
        catch
        {
            // On failure only the current load clears the spinner; Books keeps whatever it held
            // before.
            if (loadVersion != _loadVersion)
                return;

            _loading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Runs once after the first render, when the booklist-body element exists for JavaScript to
    /// observe.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _selfRef = DotNetObjectReference.Create(this);
            // Registers the width observer for the body element, passing this component and the
            // name of the method it should call back.
            await JS.InvokeVoidAsync("cyverelLayout.observeWidth", ".booklist-body", _selfRef, "OnGridHostWidthChanged");
            await UpdateGridColumnsAsync();
        }
    }

    /// <summary>
    /// Asks JavaScript for a column count for the body element and applies it. The count is clamped
    /// to at least 1 so Chunk never gets zero, and an unchanged count skips the refresh.
    /// </summary>
    private async Task UpdateGridColumnsAsync()
    {
        try
        {
            int columns = await JS.InvokeAsync<int>(
                "cyverelLayout.getGridColumns", ".booklist-body", 10, 0.75);
            columns = Math.Max(1, columns);
            if (columns == GridColumns)
                return;

            GridColumns = columns;
            await RefreshVirtualizedAsync();
        }
        catch
        {
            // JS interop may fail if element not available yet
        }
    }

    /// <summary>
    /// Called from JavaScript when the observed width changes; it is ignored in list layout and for
    /// non-positive widths.
    /// </summary>
    [JSInvokable]
    public async Task OnGridHostWidthChanged(double width)
    {
        if (LayoutMode != DisplayMode.Grid || width <= 0)
            return;

        // One column per 160 pixels, rounded down and at least one; for example 830 gives 5 and
        // 100 gives 1.
        int columns = Math.Max(1, (int)Math.Floor(width / 160));
        if (columns == GridColumns)
            return;

        GridColumns = columns;
        await RefreshVirtualizedAsync();
    }

    /// <summary>
    /// Reloads the user collections; on any error the picker is left with an empty list instead of
    /// stale entries.
    /// </summary>
    private async Task LoadUserCollectionsAsync()
    {
        try
        {
            var allCollections = await CollectionService.ListCollectionsAsync();
            // Only collections of kind User are offered for manual add and remove.
            UserCollections = allCollections.Where(c => c.Kind == BookCollectionKind.User).ToList();
        }
        catch
        {
            UserCollections = new List<BookCollection>();
        }
    }

    /// <summary>
    /// Toggles in the store and then re-reads the full favorite set instead of patching it locally.
    /// The explicit StateHasChanged redraws the star state in already-rendered virtualized items.
    /// </summary>
    private async Task ToggleFavoriteAsync(string bookId)
    {
        await FavoriteStore.ToggleFavoriteAsync(bookId);
        var updated = await FavoriteStore.GetFavoritesAsync();
        FavoriteIds = updated;
        StateHasChanged();
    }

    /// <summary>
    /// Records which book the dialog edits before showing it, so each checkbox reads and writes
    /// that id.
    /// </summary>
    private void OpenCollectionPickerFor(string bookId)
    {
        CollectionPickerBookId = bookId;
        ShowCollectionPickerDialog = true;
    }

    /// <summary>
    /// Saves the membership change through the service, then mirrors it locally by replacing the
    /// matching record with a copy whose BookIds has the id added or removed, so the checkbox state
    /// matches without reloading collections.
    /// </summary>
    private async Task ToggleCollectionFromPickerAsync(string bookId, string collectionId, bool isChecked)
    {
        if (isChecked)
            await CollectionService.AddBookToCollectionAsync(collectionId, bookId);
        else
            await CollectionService.RemoveBookFromCollectionAsync(collectionId, bookId);

        UserCollections = UserCollections
            .Select(c => c.Id == collectionId
                ? c with
                  {
                      BookIds = isChecked
                          ? c.BookIds.Append(bookId).ToList()
                          : c.BookIds.Where(id => id != bookId).ToList()
                  }
                : c)
            .ToList();
    }

    /// <summary>
    /// Delegates to the reader navigation service, which opens the book at its saved position.
    /// </summary>
    private async Task ContinueAsync(string bookId)
    {
        await ReaderNav.OpenAtLastPositionAsync(bookId);
    }

    private void OpenBookInfo(string bookId)
    {
        NavStack.NavigateTo($"/book-info/{bookId}");
    }

    /// <summary>
    /// Applies the layout and persists it. Switching to grid also re-reads the column count, since
    /// the width callback ignores changes made while in list layout.
    /// </summary>
    private void SetLayout(DisplayMode mode)
    {
        LayoutMode = mode;
        LayoutStore.SetMode("my-library", mode == DisplayMode.Grid ? ViewLayoutMode.Grid : ViewLayoutMode.List);
        _ = RefreshVirtualizedAsync();
        if (mode == DisplayMode.Grid)
            _ = UpdateGridColumnsAsync();
    }

    /// <summary>
    /// Case-insensitive substring match on title or author; a null title or author counts as no
    /// match for that field. A blank search returns a copy of the input unchanged.
    /// </summary>
    private List<BookRecord> FilterBySearch(IEnumerable<BookRecord> source)
    {
        if (string.IsNullOrWhiteSpace(SearchText))
            return source.ToList();
        return source
            .Where(x => (x.Title?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                     || (x.Author?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false))
            .ToList();
    }

    /// <summary>
    /// Builds the fallback text for a missing cover. A blank title gives "BK"; a one-word title
    /// gives its first two letters upper-cased, for example "Dune" gives "DU" and "A" gives "A";
    /// longer titles give the first letter of each of the first two words, for example "the great
    /// gatsby" gives "TG".
    /// </summary>
    private static string CoverGlyph(BookRecord book)
    {
        var title = book.Title;
        if (string.IsNullOrWhiteSpace(title))
            return "BK";

        var parts = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1)
            return parts[0].Length < 2 ? parts[0].ToUpperInvariant() : parts[0][..2].ToUpperInvariant();

        return string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    /// <summary>
    /// Returns null both for books not yet processed and for books known to have no cover, and the
    /// cover component gets null either way.
    /// </summary>
    private string? GetCoverPath(string bookId)
    {
        return _coverPaths.GetValueOrDefault(bookId);
    }

    /// <summary>
    /// Fills _coverPaths book by book, first from a hash-keyed cache folder and then by extraction.
    /// It runs on the caller's context without Task.Run and re-renders in batches instead of per
    /// book.
    /// </summary>
    private async Task ExtractCoversIncrementalAsync()
    {
        var cacheDir = AppDataPaths.CombineUser("my-library-covers");
        // Ensures the cache folder exists before any lookup or extraction writes to it.
        System.IO.Directory.CreateDirectory(cacheDir);

        int batchCount = 0;
        foreach (var book in Books)
        {
            if (_coverPaths.ContainsKey(book.Id))
                continue;

            // A missing file path or missing file is recorded as no cover so it is not tried again
            // in later passes.
            if (string.IsNullOrWhiteSpace(book.FilePath) || !System.IO.File.Exists(book.FilePath))
            {
                _coverPaths[book.Id] = null;
                continue;
            }

            try
            {
                // The hash is computed from the file path and cover reference, and keys both the
                // cache lookup and the extracted file.
                var hash = CyveRel.Services.Ebook.CoverExtractionService.ComputeCoverHash(
                    book.FilePath, book.CoverHref);

                // Check cache first
                var cachedPath = CyveRel.Services.Ebook.CoverExtractionService.FindCachedCover(cacheDir, hash);
                if (cachedPath != null)
                {
                    _coverPaths[book.Id] = cachedPath;
                    // Cache hits are cheap, so the page redraws every 20 processed books, for
                    // example after the 20th and 40th.
                    if (++batchCount % 20 == 0) await InvokeAsync(StateHasChanged);
                    continue;
                }

                // Extract on demand
                var coverPath = await CyveRel.Services.Ebook.CoverExtractionService.ExtractCoverAsync(
                    book.FilePath, book.CoverHref, cacheDir, hash, book.Title, book.Id);
                _coverPaths[book.Id] = coverPath;
                // Extraction is slower, so the page redraws every 5 processed books; the counter
                // is shared with cache hits, so the two kinds of redraw can interleave.
                if (++batchCount % 5 == 0) await InvokeAsync(StateHasChanged);
            }
            catch
            {
                // A failed extraction is recorded as no cover so this book is not retried.
                _coverPaths[book.Id] = null;
            }
        }

        // A final redraw shows covers from a last batch smaller than the redraw interval.
        if (batchCount > 0) await InvokeAsync(StateHasChanged);
    }

    // ── Virtualization data providers ──────────────────────────

    private async ValueTask<ItemsProviderResult<BookRecord>> ProvideListItems(ItemsProviderRequest request)
    {
        // Pages the filtered list by the requested index and count, reporting the full filtered
        // count so Virtualize can size the scroll area.
        var allFiltered = FilteredBooks;
        var total = allFiltered.Count;
        var items = allFiltered
            .Skip(request.StartIndex)
            .Take(request.Count)
            .ToList();
        return await ValueTask.FromResult(new ItemsProviderResult<BookRecord>(items, total));
    }

    /// <summary>
    /// Groups filtered books into rows of GridColumns and pages those rows; for example 12 books
    /// with 5 columns give rows of 5, 5 and 2, a total of 3, and StartIndex counts rows.
    /// </summary>
    private async ValueTask<ItemsProviderResult<BookRow>> ProvideGridRows(ItemsProviderRequest request)
    {
        var rows = FilteredBooks.Chunk(GridColumns).Select(chunk => new BookRow(chunk)).ToList();
        var total = rows.Count;
        var items = rows.Skip(request.StartIndex).Take(request.Count).ToList();
        return await ValueTask.FromResult(new ItemsProviderResult<BookRow>(items, total));
    }

    /// <summary>
    /// One grid row of up to GridColumns books.
    /// </summary>
    private sealed record BookRow(IReadOnlyList<BookRecord> Items);

    /// <summary>
    /// Search changes only need the active provider to run again against the new SearchText.
    /// </summary>
    private void OnSearchChanged()
    {
        _ = RefreshVirtualizedAsync();
    }

    /// <summary>
    /// Runs on the component dispatcher so it can be called from background tasks, refreshes only
    /// the Virtualize for the current layout if it has been captured, then redraws.
    /// </summary>
    private async Task RefreshVirtualizedAsync()
    {
        await InvokeAsync(async () =>
        {
            if (LayoutMode == DisplayMode.List && _listVirtualize is not null)
                await _listVirtualize.RefreshDataAsync();
            else if (LayoutMode == DisplayMode.Grid && _gridVirtualize is not null)
                await _gridVirtualize.RefreshDataAsync();

            StateHasChanged();
        });
    }

    /// <summary>
    /// Only shows the dialog; the name and colour keep whatever values they last had.
    /// </summary>
    private void OpenCreateCollectionDialog()
    {
        ShowCreateCollection = true;
    }

    /// <summary>
    /// Closes the dialog and discards the typed name and chosen colour.
    /// </summary>
    private void CancelCreateCollection()
    {
        ShowCreateCollection = false;
        NewCollectionName = string.Empty;
        NewCollectionColor = "#4CAF50";
    }

    /// <summary>
    /// Creates the collection under the trimmed name with the chosen colour, resets the form, and
    /// reloads collections so the picker lists the new one.
    /// </summary>
    private async Task CreateCollectionAsync()
    {
        if (string.IsNullOrWhiteSpace(NewCollectionName))
            return;

        await CollectionService.CreateCollectionAsync(NewCollectionName.Trim(), NewCollectionColor, "my-library");
        ShowCreateCollection = false;
        NewCollectionName = string.Empty;
        NewCollectionColor = "#4CAF50";
        await LoadUserCollectionsAsync();
    }

    /// <summary>
    /// Removes every event subscription made in OnInitialized, asks JavaScript to stop observing
    /// the body without awaiting, and releases the object reference.
    /// </summary>
    public void Dispose()
    {
        Locale.Changed -= HandleLocaleChanged;
        UserSession.UserSwitched -= HandleUserSwitched;
        SyncStatus.StateChanged -= HandleSyncStateChanged;
        try { _ = JS.InvokeVoidAsync("cyverelLayout.unobserveWidth", ".booklist-body"); } catch { }
        _selfRef?.Dispose();
    }

    /// <summary>
    /// Redraws so every T lookup picks up the new culture.
    /// </summary>
    private void HandleLocaleChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clears all per-user state, including cached cover paths and the dedup index, before loading,
    /// so nothing from the previous user is shown or reused.
    /// </summary>
    private void HandleUserSwitched()
    {
        _ = InvokeAsync(async () =>
        {
            Books = new List<BookRecord>();
            FavoriteIds = new HashSet<string>();
            _coverPaths.Clear();
            _dedupIndex = CyveRel.Services.Ebook.Similarity.DeduplicationIndex.Empty;
            await LoadPageDataAsync();
        });
    }

    /// <summary>
    /// Timestamp of the newest successful sync already acted on; null until the first one.
    /// </summary>
    private DateTimeOffset? _lastObservedSuccessfulSyncAt;

    /// <summary>
    /// Reloads only for successful sync results newer than the last one handled; a result with the
    /// same or an earlier timestamp is ignored, so repeated notifications for one sync cause a
    /// single reload.
    /// </summary>
    private void HandleSyncStateChanged()
    {
        var result = SyncStatus.LastResult;
        if (result is null || !result.Success)
            return;

        var ts = result.Timestamp;
        if (_lastObservedSuccessfulSyncAt is not null && _lastObservedSuccessfulSyncAt >= ts)
            return;

        _lastObservedSuccessfulSyncAt = ts;
        _ = InvokeAsync(async () => await LoadPageDataAsync());
    }

    /// <summary>
    /// Looks up a localized string for the key in the current culture on every call, so a re-render
    /// after a locale change is enough to switch languages.
    /// </summary>
    private string T(string key) => AppTranslations.Get(Locale.CultureName, key);
}
