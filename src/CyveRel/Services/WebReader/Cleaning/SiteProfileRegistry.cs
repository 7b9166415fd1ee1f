namespace CyveRel.Services.WebReader.Cleaning;

/// <summary>
/// The cleaning rules of one known site.
/// </summary>
public sealed record SiteProfile(string Domain);

/// <summary>
/// Finds the site profile of a url, or null for a site without one.
/// </summary>
public sealed class SiteProfileRegistry
{
    public SiteProfile? GetProfile(string url) =>
        throw new NotSupportedException("Pending: Web reader: save, clean, organise and read web articles");
}

/// <summary>
/// Applies a site profile's rules to an article's html.
/// </summary>
public sealed class SiteRuleEngine
{
    public string Apply(string html, SiteProfile profile) =>
        throw new NotSupportedException("Pending: Web reader: save, clean, organise and read web articles");
}
