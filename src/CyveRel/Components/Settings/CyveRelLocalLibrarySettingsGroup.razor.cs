/*
 * Renders a settings panel that manages local library root folders and controls the library scan,
 * building its Blazor render tree by hand instead of from markup. On initialization it loads the
 * root list and the current scan status, then starts a two-second timer that re-reads the status
 * and re-renders through InvokeAsync. Root actions call ILocalLibraryService, and most of them
 * then set RootMessage to a localized result and reload Roots. Scan actions re-read _scanStatus at
 * once. Which add controls appear depends on capabilities resolved from the service provider, with
 * a default service used when none is registered.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NextUI.Core;
using NextUI.Blazor.Components;
using NextUI.Blazor.Components.App;
using CyveRel.Services;
using CyveRel.Services.LocalLibrary;

namespace CyveRel.Components.Settings;

public class CyveRelLocalLibrarySettingsGroup : ComponentBase, IDisposable
{
    /// <summary>
    /// Scope attribute name added, with no value, to each element this component emits so its
    /// scoped stylesheet rules match; IconText also writes it into raw icon markup.
    /// </summary>
    private const string CssScope = "b-45n456ihoe";

    [CascadingParameter] private SxSettingsContainer? SettingsContainer { get; set; }
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private ILocalLibraryService LocalLibrary { get; set; } = default!;
    [Inject] private ILocaleState Locale { get; set; } = default!;

    private List<LocalLibraryRoot> Roots { get; set; } = new();
    private string NewRootPath { get; set; } = string.Empty;
    private string? RootMessage { get; set; }
    /// <summary>
    /// Starts as Idle with zero counts, so the first render shows the start buttons and
    /// ScanProgress yields 0 until the real status arrives.
    /// </summary>
    private LocalScanStatus _scanStatus = new(ScanRunState.Idle, 0, 0, 0, 0, 0, 0, 0, 0, null, null, null, DateTimeOffset.UtcNow);
    /// <summary>
    /// Created at the end of OnInitializedAsync and disposed in Dispose; its callback replaces
    /// _scanStatus every two seconds.
    /// </summary>
    private System.Threading.Timer? _pollTimer;

    /// <summary>
    /// Looked up on each access and null when no picker is registered; null hides the folder button
    /// and makes PickRootAsync and ReconnectRootAsync return early.
    /// </summary>
    private ILocalLibraryRootPicker? RootPicker => Services.GetService(typeof(ILocalLibraryRootPicker)) as ILocalLibraryRootPicker;
    /// <summary>
    /// Falls back to a new default capability service when the provider has none, so capability
    /// checks never see null.
    /// </summary>
    private ILocalLibraryRootUiCapabilityService RootUiCapabilityService =>
        Services.GetService(typeof(ILocalLibraryRootUiCapabilityService)) as ILocalLibraryRootUiCapabilityService
        ?? new DefaultLocalLibraryRootUiCapabilityService();
    /// <summary>
    /// Re-queried on every access, so one render asks the capability service several times.
    /// </summary>
    private LocalLibraryRootUiCapabilities UiCapabilities => RootUiCapabilityService.GetCapabilities();
    private bool SupportsManualPathEntry => UiCapabilities.SupportsManualPathEntry;
    private bool SupportsFolderPicker => UiCapabilities.SupportsFolderPicker;

    /// <summary>
    /// Whole-number percentage, truncated by the int cast; for example, 37 processed of 120
    /// supported gives 30.83, shown as 30.
    /// </summary>
    private int ScanProgress
    {
        get
        {
            // A zero or negative total returns 0, so the division below never runs with a zero
            // divisor.
            if (_scanStatus.SupportedFiles <= 0) return 0;
            return (int)(100.0 * _scanStatus.ProcessedFiles / _scanStatus.SupportedFiles);
        }
    }

    /// <summary>
    /// Sequence numbers are fixed constants so the renderer's diff can match frames between
    /// renders. A new frame needs a number not already used at its level. AddButton and
    /// AddTextElement open regions, so their inner numbering restarts at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxSettingsGroup>(0);
        builder.AddComponentParameter(1, "Id", "local-library");
        builder.AddComponentParameter(2, "Title", T("Settings.LocalLibrary"));
        builder.AddComponentParameter(3, "Icon", "folder-open");
        builder.AddComponentParameter(4, "Order", 115);
        builder.AddComponentParameter(5, "HideHeaderWhenOverview", true);
        builder.AddComponentParameter(6, "HideHeaderWhenNarrow", true);
        builder.AddComponentParameter(7, "HideHeaderWhenDetail", true);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenComponent<SxSettingsAdaptiveItem>(9);
            group.AddComponentParameter(10, "GroupId", "local-library");
            group.AddComponentParameter(11, "Icon", "folder-open");
            group.AddComponentParameter(12, "Title", T("Settings.LocalLibrary"));
            // Clicking the adaptive item asks the cascaded container, if there is one, to select
            // this group by the same id passed above.
            group.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create(this, SelectSection));
            // RenderSection supplies the item's body, which holds the whole root list and the scan
            // controls.
            group.AddAttribute(14, "ChildContent", (RenderFragment)RenderSection);
            group.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "cyverel-local-library-section");
        builder.AddAttribute(17, CssScope);

        builder.OpenComponent<SxTypography>(18);
        builder.AddComponentParameter(19, "Variant", TypographyVariant.Subtitle2);
        builder.AddAttribute(20, "ChildContent", Text(T("Settings.LocalLibraryRoots")));
        builder.CloseComponent();
        builder.AddMarkupContent(22, " ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "cyverel-local-library-add");
        builder.AddAttribute(25, CssScope);
        if (SupportsManualPathEntry)
        {
            builder.OpenElement(26, "input");
            builder.AddAttribute(27, "placeholder", T("Settings.AddRootPlaceholder"));
            builder.AddAttribute(28, "class", "cyverel-local-library-input");
            // Manual two-way binding: the value is formatted from NewRootPath, the change event
            // writes the typed text back, and SetUpdatesAttributeName tells the renderer that the
            // browser also changes "value".
            builder.AddAttribute(29, "value", BindConverter.FormatValue(NewRootPath));
            builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, value => NewRootPath = value, NewRootPath));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(31, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(32, " ");
            AddButton(builder, 33, ButtonAppearance.Primary, null, null, AddRootAsync, Text(T("Settings.AddRoot")));
        }
        // The picker button needs both the capability flag and a registered picker, which are the
        // same two checks PickRootAsync repeats.
        if (SupportsFolderPicker && RootPicker != null)
        {
            AddButton(builder, 38, ButtonAppearance.Secondary, "folder-open", null, PickRootAsync, Text("Folder..."));
        }
        builder.CloseElement();

        // This hint appears only when the picker is the sole way to add a root.
        if (!SupportsManualPathEntry && SupportsFolderPicker && RootPicker != null)
            AddTextElement(builder, 44, "p", "cyverel-local-library-message", T("Settings.RootPickerRequired"));

        // RootMessage stays visible until a later action replaces it; nothing clears it.
        if (!string.IsNullOrWhiteSpace(RootMessage))
            AddTextElement(builder, 48, "p", "cyverel-local-library-message", RootMessage);

        if (Roots.Count == 0)
        {
            AddTextElement(builder, 52, "p", "cyverel-local-library-empty", T("Settings.NoRoots"));
        }
        else
        {
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "cyverel-local-library-list");
            builder.AddAttribute(58, CssScope);
            foreach (var root in Roots)
                RenderRoot(builder, root);
            builder.CloseElement();
        }

        builder.OpenComponent<SxTypography>(120);
        builder.AddComponentParameter(121, "Variant", TypographyVariant.Subtitle2);
        builder.AddComponentParameter(122, "Class", "cyverel-local-library-status-title");
        builder.AddAttribute(123, "ChildContent", Text(T("Settings.ScanStatus")));
        builder.CloseComponent();

        RenderScanStatus(builder);

        builder.CloseElement();
    }

    private void RenderRoot(RenderTreeBuilder builder, LocalLibraryRoot root)
    {
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "cyverel-local-library-card");
        builder.AddAttribute(61, CssScope);

        // The full path is also passed as the title, so a long path that the layout cuts off can
        // still be read in the tooltip.
        AddTextElement(builder, 62, "div", "cyverel-local-library-path", root.Path, root.Path);
        builder.AddMarkupContent(67, " ");

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "cyverel-local-library-meta");
        builder.AddAttribute(70, CssScope);
        builder.AddContent(71, root.Enabled ? T("Settings.Enabled") : T("Settings.Disabled"));
        if (root.Shared)
            AddTextElement(builder, 72, "span", "cyverel-local-library-badge", T("Settings.Shared"));
        // A root owned by another user shows this badge and, further down, gets only the Refresh
        // button.
        if (root.OwnerUserId != AppDataPaths.CurrentUserId)
            AddTextElement(builder, 76, "span", "cyverel-local-library-shared", T("Settings.SharedByOther"));
        // The reconnect message is the warning's tooltip, and it is also printed below when it is
        // not blank.
        if (NeedsReconnect(root))
            AddTextElement(builder, 80, "span", "cyverel-local-library-warning", T("Settings.RootNeedsReconnect"), GetReconnectMessage(root));
        builder.CloseElement();

        if (NeedsReconnect(root) && !string.IsNullOrWhiteSpace(GetReconnectMessage(root)))
            AddTextElement(builder, 85, "div", "cyverel-local-library-shared", GetReconnectMessage(root));

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "cyverel-local-library-actions");
        builder.AddAttribute(91, CssScope);
        // Refresh is offered for every root, including roots shared by others; the management
        // buttons below need ownership.
        AddButton(builder, 92, ButtonAppearance.Secondary, "rotate", T("Settings.Refresh"), () => RefreshRootAsync(root), null);
        if (root.OwnerUserId == AppDataPaths.CurrentUserId)
        {
            if (CanReconnect(root))
                AddButton(builder, 97, ButtonAppearance.Secondary, "folder-open", null, () => ReconnectRootAsync(root), Text(T("Settings.ReconnectRoot")));

            AddButton(builder, 103, ButtonAppearance.Secondary,
                root.Shared ? "lock" : "share-nodes",
                root.Shared ? T("Settings.Unshare") : T("Settings.Share"),
                () => ToggleSharedAsync(root), null);
            builder.AddMarkupContent(108, " ");
            AddButton(builder, 109, ButtonAppearance.Secondary,
                root.Enabled ? "ban" : "check",
                root.Enabled ? T("Settings.Disable") : T("Settings.Enable"),
                () => ToggleRootAsync(root), null);
            builder.AddMarkupContent(114, " ");
            AddButton(builder, 115, ButtonAppearance.Secondary, "trash", T("Settings.Remove"), () => RemoveRootAsync(root.Id), null);
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderScanStatus(RenderTreeBuilder builder)
    {
        // Progress, counts and pause or resume controls appear only while a scan runs or is
        // paused; any other state shows the start buttons instead.
        if (_scanStatus.State == ScanRunState.Running || _scanStatus.State == ScanRunState.Paused)
        {
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "scan-progress");
            builder.AddAttribute(127, CssScope);

            builder.OpenElement(128, "progress");
            builder.AddAttribute(129, "value", ScanProgress);
            builder.AddAttribute(130, "max", "100");
            builder.AddAttribute(131, "style", "width: 100%;");
            builder.AddAttribute(132, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(133, " ");

            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "scan-stats");
            builder.AddAttribute(136, CssScope);
            builder.AddContent(137, _scanStatus.ProcessedFiles);
            builder.AddContent(138, " / ");
            builder.AddContent(139, _scanStatus.SupportedFiles);
            builder.AddMarkupContent(140, " - ");
            builder.AddContent(141, T("Settings.Imported"));
            builder.AddContent(142, ": ");
            builder.AddContent(143, _scanStatus.ImportedBooks);
            builder.AddMarkupContent(144, ", ");
            builder.AddContent(145, T("Settings.Skipped"));
            builder.AddContent(146, ": ");
            builder.AddContent(147, _scanStatus.SkippedFiles);
            builder.AddMarkupContent(148, ", ");
            builder.AddContent(149, T("Settings.Failed"));
            builder.AddContent(150, ": ");
            builder.AddContent(151, _scanStatus.FailedFiles);
            builder.CloseElement();

            // Only the file name is shown, with the full path as the tooltip.
            if (_scanStatus.CurrentFile != null)
                AddTextElement(builder, 152, "div", "scan-current-file", Path.GetFileName(_scanStatus.CurrentFile), _scanStatus.CurrentFile);

            builder.CloseElement();
            builder.AddMarkupContent(157, " ");

            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "scan-actions");
            builder.AddAttribute(160, CssScope);
            // Running offers Pause and Paused offers Resume; Cancel is shown in both states.
            if (_scanStatus.State == ScanRunState.Running)
                AddButton(builder, 161, ButtonAppearance.Secondary, null, null, PauseScanAsync, IconText("fa-pause", T("Settings.Pause")));
            else
                AddButton(builder, 167, ButtonAppearance.Primary, null, null, ResumeScanAsync, IconText("fa-play", T("Settings.Resume")));
            AddButton(builder, 173, ButtonAppearance.Secondary, null, null, CancelScanAsync, IconText("fa-stop", T("Settings.Cancel")));
            builder.CloseElement();
        }
        else
        {
            // A Completed scan shows its message only when it has one, and Cancelled shows
            // localized text. Idle and any other state show no message.
            if (_scanStatus.State == ScanRunState.Completed && _scanStatus.Message != null)
                AddTextElement(builder, 179, "p", "scan-message", _scanStatus.Message);
            else if (_scanStatus.State == ScanRunState.Cancelled)
                AddTextElement(builder, 183, "p", "scan-message", T("Settings.ScanCancelled"));

            builder.OpenElement(187, "div");
            builder.AddAttribute(188, "class", "scan-actions");
            builder.AddAttribute(189, CssScope);
            AddButton(builder, 190, ButtonAppearance.Primary, null, null, StartFullScanAsync, IconText("fa-rotate", T("Settings.ScanAll")));
            builder.AddMarkupContent(196, " ");
            AddButton(builder, 197, ButtonAppearance.Secondary, null, null, ContinueScanAsync, IconText("fa-forward", T("Settings.ContinueScan")));
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Optional parameters are left unset when null, so SxButton keeps its own defaults. Because
    /// the callback is created with this component as receiver, the component re-renders after the
    /// handler's task finishes, which is why the action methods never call StateHasChanged.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, ButtonAppearance appearance, string? iconStart, string? title, Func<Task> onClick, RenderFragment? content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Appearance", appearance);
        if (iconStart != null)
            builder.AddComponentParameter(2, "IconStart", iconStart);
        if (title != null)
            builder.AddComponentParameter(3, "Title", title);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        if (content != null)
            builder.AddAttribute(5, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// A null title is passed to AddAttribute, which leaves the attribute out, so elements without
    /// a tooltip carry no empty title.
    /// </summary>
    private static void AddTextElement(RenderTreeBuilder builder, int sequence, string tag, string cssClass, string? text, string? title = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, tag);
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "title", title);
        builder.AddAttribute(3, CssScope);
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static RenderFragment Text(string? text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// The icon class is inserted into raw markup, while the text goes through AddContent and is
    /// HTML-encoded.
    /// </summary>
    private static RenderFragment IconText(string icon, string text) => builder =>
    {
        builder.AddMarkupContent(0, $"<i class=\"fa-solid {icon}\" {CssScope}></i> ");
        builder.AddContent(1, text);
    };

    /// <summary>
    /// Subscribing here lets a language switch re-render every label through T; Dispose removes the
    /// handler.
    /// </summary>
    protected override void OnInitialized()
    {
        Locale.Changed += OnStateChanged;
    }

    /// <summary>
    /// Roots and status load before the first full render completes. The timer then waits two
    /// seconds and fires every two seconds. It runs off the renderer's context, so InvokeAsync
    /// routes the re-render through the component dispatcher. A failed poll is swallowed, and the
    /// next tick tries again.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await ReloadRootsAsync();
        _scanStatus = await LocalLibrary.GetScanStatusAsync();

        _pollTimer = new System.Threading.Timer(async _ =>
        {
            try
            {
                _scanStatus = await LocalLibrary.GetScanStatusAsync();
                await InvokeAsync(StateHasChanged);
            }
            catch { }
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    public void Dispose()
    {
        Locale.Changed -= OnStateChanged;
        _pollTimer?.Dispose();
    }

    /// <summary>
    /// Looked up at render time with the current culture, so each re-render uses the active
    /// language.
    /// </summary>
    private string T(string key) => AppTranslations.Get(Locale.CultureName, key);
    /// <summary>
    /// InvokeAsync routes the re-render through the component's dispatcher, whatever thread raises
    /// the Changed event.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(StateHasChanged);
    private Task SelectSection()
    {
        SettingsContainer?.SelectGroup("local-library");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends the text exactly as entered. The input is cleared only after the service call returns,
    /// so if the call throws, the typed path and the old message remain.
    /// </summary>
    private async Task AddRootAsync()
    {
        await LocalLibrary.AddRootAsync(NewRootPath);
        RootMessage = T("Settings.RootAdded");
        NewRootPath = string.Empty;
        await ReloadRootsAsync();
    }

    /// <summary>
    /// The guard repeats the render conditions. A null registration from the picker returns without
    /// a message or a reload.
    /// </summary>
    private async Task PickRootAsync()
    {
        if (!SupportsFolderPicker || RootPicker == null)
            return;

        var registration = await RootPicker.PickRootAsync();
        if (registration == null)
            return;

        await LocalLibrary.AddRootAsync(registration);
        RootMessage = T("Settings.RootAdded");
        await ReloadRootsAsync();
    }

    /// <summary>
    /// The picked folder must match the existing root's identity before its registration metadata
    /// is replaced; on a mismatch, only the message changes and the root stays as it was.
    /// </summary>
    private async Task ReconnectRootAsync(LocalLibraryRoot root)
    {
        if (!CanReconnect(root) || RootPicker == null)
            return;

        var registration = await RootPicker.PickRootAsync();
        if (registration == null)
            return;

        if (!MatchesRootIdentity(root, registration))
        {
            RootMessage = T("Settings.RootReconnectMismatch");
            return;
        }

        await LocalLibrary.SetRootRegistrationMetadataAsync(root.Id, registration);

        RootMessage = T("Settings.RootReconnectApplied");
        await ReloadRootsAsync();
    }

    private async Task RemoveRootAsync(int id)
    {
        await LocalLibrary.RemoveRootAsync(id);
        RootMessage = T("Settings.RootRemoved");
        await ReloadRootsAsync();
    }

    /// <summary>
    /// Starts a scan of this one root without reloading roots or re-reading status; the poll timer
    /// shows its progress within about two seconds.
    /// </summary>
    private async Task RefreshRootAsync(LocalLibraryRoot root)
    {
        await LocalLibrary.StartScanForRootAsync(root.Id);
        RootMessage = T("Settings.RootScanStarted");
    }

    /// <summary>
    /// root is the object from the list as it was before the reload, so Enabled still holds the old
    /// value: a root that was enabled gets the Disabled message.
    /// </summary>
    private async Task ToggleRootAsync(LocalLibraryRoot root)
    {
        await LocalLibrary.SetRootEnabledAsync(root.Id, !root.Enabled);
        RootMessage = root.Enabled ? T("Settings.RootDisabled") : T("Settings.RootEnabled");
        await ReloadRootsAsync();
    }

    /// <summary>
    /// Unlike the other root actions, this sets no RootMessage; the reloaded list shows the new
    /// badge and button.
    /// </summary>
    private async Task ToggleSharedAsync(LocalLibraryRoot root)
    {
        await LocalLibrary.SetRootSharedAsync(root.Id, !root.Shared);
        await ReloadRootsAsync();
    }

    /// <summary>
    /// Replaces the list wholesale, so the next render works from fresh root objects.
    /// </summary>
    private async Task ReloadRootsAsync()
    {
        var roots = await LocalLibrary.GetRootsAsync();
        Roots = roots.ToList();
    }

    /// <summary>
    /// Reconnect needs all four conditions: a picker, platform support, ownership by the current
    /// user and a root that needs reconnecting.
    /// </summary>
    private bool CanReconnect(LocalLibraryRoot root) =>
        RootPicker != null &&
        UiCapabilities.SupportsReconnect &&
        root.OwnerUserId == AppDataPaths.CurrentUserId &&
        NeedsReconnect(root);

    /// <summary>
    /// Both reconnect checks delegate to the capability service, which may be the default one.
    /// </summary>
    private bool NeedsReconnect(LocalLibraryRoot root) => RootUiCapabilityService.NeedsReconnect(root);
    private string? GetReconnectMessage(LocalLibraryRoot root) => RootUiCapabilityService.GetReconnectMessage(root);

    /// <summary>
    /// When both identity keys are non-blank, they must match exactly and case-sensitively. If
    /// either key is blank, the normalized paths are compared ignoring case; for example, a root
    /// with a key and a registration without one fall back to comparing paths.
    /// </summary>
    private static bool MatchesRootIdentity(LocalLibraryRoot root, LocalLibraryRootRegistration registration)
    {
        var rootIdentityKey = LocalLibraryRootProviderMetadataResolver.BuildIdentityKey(root);
        var registrationIdentityKey = LocalLibraryRootProviderMetadataResolver.BuildIdentityKey(registration);

        if (!string.IsNullOrWhiteSpace(rootIdentityKey) && !string.IsNullOrWhiteSpace(registrationIdentityKey))
            return string.Equals(rootIdentityKey, registrationIdentityKey, StringComparison.Ordinal);

        return string.Equals(
            LocalLibraryRootProviderMetadataResolver.NormalizePath(root.Path),
            LocalLibraryRootProviderMetadataResolver.NormalizePath(registration.Path),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each scan action re-reads the status at once, so the re-render after the click shows the new
    /// state instead of waiting for the next poll.
    /// </summary>
    private async Task StartFullScanAsync()
    {
        await LocalLibrary.StartScanAsync();
        _scanStatus = await LocalLibrary.GetScanStatusAsync();
    }

    private async Task ContinueScanAsync()
    {
        // Same start call, but it asks the service to continue an interrupted scan instead of
        // starting over.
        await LocalLibrary.StartScanAsync(continueInterrupted: true);
        _scanStatus = await LocalLibrary.GetScanStatusAsync();
    }

    private async Task PauseScanAsync()
    {
        await LocalLibrary.PauseScanAsync();
        _scanStatus = await LocalLibrary.GetScanStatusAsync();
    }

    private async Task ResumeScanAsync()
    {
        await LocalLibrary.ResumeScanAsync();
        _scanStatus = await LocalLibrary.GetScanStatusAsync();
    }

    private async Task CancelScanAsync()
    {
        await LocalLibrary.CancelScanAsync();
        _scanStatus = await LocalLibrary.GetScanStatusAsync();
    }
}
