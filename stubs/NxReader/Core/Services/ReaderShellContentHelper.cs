// Stand-in for NxReader.Core.Services.ReaderShellContentHelper (the maker's reader engine): the
// reader book id of a piece of content, EasyRead language codes and the initial scroll mode.
using NxReader.Core.Models;

namespace NxReader.Core.Services;

public static class ReaderShellContentHelper
{
    private const string WebContentType = "web";

    /// <summary>
    /// A web article's reader book id is "web-{id}"; a library book's is its library id.
    /// </summary>
    public static string BuildReaderBookId(string contentType, string contentId) =>
        IsWeb(contentType) ? "web-" + contentId : contentId;

    /// <summary>
    /// The EasyRead code of a language tag is its lower-case primary subtag ("en-US" gives "en"),
    /// except that Traditional Chinese (zh-TW, zh-HK, zh-MO, zh-Hant) gives "zh-TW".
    /// </summary>
    public static string GetEasyReadLangCode(string languageTag)
    {
        var subtags = languageTag.Trim().Replace('_', '-').Split('-');
        var primary = subtags[0].ToLowerInvariant();
        if (primary != "zh") return primary;

        return subtags.Skip(1).Any(s => s.ToUpperInvariant() is "HANT" or "TW" or "HK" or "MO") ? "zh-TW" : "zh";
    }

    /// <summary>
    /// A web article is one long page and scrolls; a book turns pages.
    /// </summary>
    public static ReaderScrollMode ResolveInitialScrollMode(string contentType, string contentId) =>
        IsWeb(contentType) ? ReaderScrollMode.Continuous : ReaderScrollMode.Paginated;

    private static bool IsWeb(string contentType) =>
        string.Equals(contentType, WebContentType, StringComparison.OrdinalIgnoreCase);
}
