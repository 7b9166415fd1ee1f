// Stand-in for NxReader.Core.Services.ReaderRouteHelper (the maker's reader engine): the reader's
// routes, "/read/{contentType}/{contentId}" with an optional "/{chapterIndex}", and the id of the
// global page (tab) that shows one piece of content.
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using NxReader.Core.Models;

namespace NxReader.Core.Services;

public static class ReaderRouteHelper
{
    private const string RouteRoot = "read";

    public static string BuildRoute(string contentType, string contentId, int? chapterIndex = null)
    {
        var route = $"/{RouteRoot}/{Uri.EscapeDataString(contentType)}/{Uri.EscapeDataString(contentId)}";
        return chapterIndex is { } chapter ? route + "/" + chapter.ToString(CultureInfo.InvariantCulture) : route;
    }

    public static string BuildGlobalPageId(string contentType, string contentId) => $"reader-{contentType}-{contentId}";

    /// <summary>
    /// Accepts what BuildRoute gives in any of the forms a route turns up in: an absolute URL, a
    /// path with or without its leading slash, with or without a query or fragment.
    /// </summary>
    public static bool TryParseCompatible(string route, [NotNullWhen(true)] out ReaderRouteInfo? info)
    {
        info = null;
        if (string.IsNullOrWhiteSpace(route)) return false;

        var path = route.Trim();
        if (path.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(path, UriKind.Absolute, out var uri))
            path = uri.AbsolutePath;
        var end = path.IndexOfAny(['?', '#']);
        if (end >= 0) path = path[..end];

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length is < 3 or > 4 || !string.Equals(segments[0], RouteRoot, StringComparison.OrdinalIgnoreCase))
            return false;

        int? chapterIndex = null;
        if (segments.Length == 4)
        {
            if (!int.TryParse(segments[3], NumberStyles.None, CultureInfo.InvariantCulture, out var chapter))
                return false;
            chapterIndex = chapter;
        }

        info = new ReaderRouteInfo(
            Uri.UnescapeDataString(segments[1]),
            Uri.UnescapeDataString(segments[2]),
            chapterIndex);
        return true;
    }
}
