using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace CyveRel.Web.Framework.Components.Layout;

/// <summary>
/// A NavLink that is active only when the whole address, query included, is its own; NavLink
/// leaves the query out, so "my-library" and "my-library?filter=recent" would light up together.
/// </summary>
public sealed class QueryNavLink : NavLink
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    protected override bool ShouldMatch(string uriAbsolute)
    {
        var href = AdditionalAttributes?.TryGetValue("href", out var value) == true ? value?.ToString() : null;
        return href is not null
            && string.Equals(uriAbsolute, Navigation.ToAbsoluteUri(href).AbsoluteUri, StringComparison.OrdinalIgnoreCase);
    }
}
