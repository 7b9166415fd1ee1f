/*
 * Forwards every IWebBrowserHost member to an inner host that can be swapped with SetHost, so
 * consumers can hold one reference before a real host exists. Until a host is set, queries return
 * fallbacks and commands do nothing.
 */
namespace CyveRel.Services.WebReader;

/// <summary>
/// Stable <see cref="IWebBrowserHost"/> whose target is swapped via <see cref="SetHost"/>.
/// </summary>
public sealed class WebBrowserHostRelay : IWebBrowserHost
{
    private IWebBrowserHost? _inner;

    public void SetHost(IWebBrowserHost host) => _inner = host;

    /// <summary>
    /// With no host, reports unavailable, an all-empty state and an empty history.
    /// </summary>
    public bool IsAvailable => _inner?.IsAvailable ?? false;
    public void ShowBrowser(string? initialUrl = null) => _inner?.ShowBrowser(initialUrl);
    public void HideBrowser() => _inner?.HideBrowser();
    public WebBrowserState CurrentState => _inner?.CurrentState ?? new WebBrowserState(null, null, false, false, false);
    public event Action<WebBrowserState>? StateChanged
    {
        // Handlers attach to whichever host is current at subscription: ones added before SetHost
        // are dropped, and ones on a replaced host stay with it.
        add { if (_inner is not null) _inner.StateChanged += value; }
        remove { if (_inner is not null) _inner.StateChanged -= value; }
    }
    public event Action<string>? NavigationRequested
    {
        add { if (_inner is not null) _inner.NavigationRequested += value; }
        remove { if (_inner is not null) _inner.NavigationRequested -= value; }
    }
    public IReadOnlyList<string> BrowsingHistory => _inner?.BrowsingHistory ?? Array.Empty<string>();
    public event Action? HistoryDrawerRequested
    {
        add { if (_inner is not null) _inner.HistoryDrawerRequested += value; }
        remove { if (_inner is not null) _inner.HistoryDrawerRequested -= value; }
    }
    public void NavigateTo(string url) => _inner?.NavigateTo(url);
    public void DismissOverlay() => _inner?.DismissOverlay();
    public void BringOverlayToFront() => _inner?.BringOverlayToFront();
}
