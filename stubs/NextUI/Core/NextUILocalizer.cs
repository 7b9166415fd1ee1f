// Stand-in for NextUI.Core's localizer: the strings of the locale sources that apps add, in their
// order, then the framework's own strings in the current culture, falling back to en-US and then to
// the key itself.
namespace NextUI.Core;

public interface INextUILocalizer
{
    string this[string key] { get; }
}

public sealed class NextUILocalizer : INextUILocalizer
{
    private static readonly Dictionary<string, Dictionary<string, string>> Strings = new()
    {
        ["Reader.Title"] = new() { ["en-US"] = "Reader", ["zh-CN"] = "阅读器", ["zh-TW"] = "閱讀器", ["ja-JP"] = "リーダー", ["ar"] = "القارئ", ["de-DE"] = "Reader" },
    };

    // Keyed by order, so adding the same source again replaces it.
    private static readonly SortedDictionary<int, Func<string, string, string?>> Sources = new();

    private readonly ILocaleState _locale;

    public NextUILocalizer(ILocaleState locale)
    {
        _locale = locale;
    }

    /// <summary>
    /// Adds a source that gives a key's text in a culture, or null when it has none.
    /// </summary>
    public static void AddLocaleSource(int order, Func<string, string, string?> source)
    {
        lock (Sources) Sources[order] = source;
    }

    public string this[string key] =>
        LookUpSources(key) ?? (Strings.TryGetValue(key, out var byCulture)
            ? byCulture.GetValueOrDefault(_locale.CultureName) ?? byCulture["en-US"]
            : key);

    private string? LookUpSources(string key)
    {
        lock (Sources)
            return Sources.Values.Select(source => source(_locale.CultureName, key)).FirstOrDefault(text => text is not null);
    }
}
