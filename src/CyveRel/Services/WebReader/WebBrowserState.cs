namespace CyveRel.Services.WebReader;

/// <summary>
/// A snapshot of the host's browser layer, pushed to pages through IWebBrowserHost.StateChanged.
/// </summary>
public sealed record WebBrowserState(
    string? Url,
    string? Title,
    bool IsVisible,
    bool IsLoading,
    bool CanGoBack);
