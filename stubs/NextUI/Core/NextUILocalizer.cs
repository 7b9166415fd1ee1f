// Stand-in for NextUI.Core's localizer: the framework's own strings in the current culture,
// falling back to en-US and then to the key itself.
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

    private readonly ILocaleState _locale;

    public NextUILocalizer(ILocaleState locale)
    {
        _locale = locale;
    }

    public string this[string key] =>
        Strings.TryGetValue(key, out var byCulture)
            ? byCulture.GetValueOrDefault(_locale.CultureName) ?? byCulture["en-US"]
            : key;
}
