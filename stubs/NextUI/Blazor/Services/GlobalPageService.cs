// Stand-in for NextUI.Blazor's global pages. There are no tabbed global pages here: opening one
// navigates to its route, and as there is no page tab to tint, a page's background seed colour
// goes nowhere.
using Microsoft.AspNetCore.Components;

namespace NextUI.Blazor.Services;

public interface IGlobalPageService
{
    void Open(string route);

    void UpdateBackgroundSeedHex(string pageId, string? backgroundSeedHex);
}

public sealed class GlobalPageService : IGlobalPageService
{
    private readonly NavigationManager _navigation;

    public GlobalPageService(NavigationManager navigation)
    {
        _navigation = navigation;
    }

    public void Open(string route) => _navigation.NavigateTo(route);

    public void UpdateBackgroundSeedHex(string pageId, string? backgroundSeedHex)
    {
    }
}
