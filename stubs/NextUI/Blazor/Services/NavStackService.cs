// Stand-in for NextUI.Blazor's navigation stack: navigates through NavigationManager.
using Microsoft.AspNetCore.Components;

namespace NextUI.Blazor.Services;

public interface INavStackService
{
    void NavigateTo(string uri, bool preferRelative = false, bool replace = false);
}

public sealed class NavStackService : INavStackService
{
    private readonly NavigationManager _navigation;

    public NavStackService(NavigationManager navigation)
    {
        _navigation = navigation;
    }

    /// <summary>
    /// preferRelative resolves the uri against the app's base address instead of the site root;
    /// replace replaces the current history entry.
    /// </summary>
    public void NavigateTo(string uri, bool preferRelative = false, bool replace = false) =>
        _navigation.NavigateTo(preferRelative ? uri.TrimStart('/') : uri, replace: replace);
}
