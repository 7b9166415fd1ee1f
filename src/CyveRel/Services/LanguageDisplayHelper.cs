using System.Globalization;

namespace CyveRel.Services;

/// <summary>
/// Language values as books, articles and settings carry them ("en", "en_US", "eng", "English"):
/// a canonical tag, one group key per language, a display name, and the translation target.
/// </summary>
public static class LanguageDisplayHelper
{
    /// <summary>
    /// Three-letter codes and English names of the neutral cultures, mapped to their tag.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> KnownNames = new(() =>
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
        {
            if (culture.Name.Length == 0) continue;
            map.TryAdd(culture.ThreeLetterISOLanguageName, culture.TwoLetterISOLanguageName);
            map.TryAdd(culture.EnglishName, culture.Name);
        }
        return map;
    });

    /// <summary>
    /// A canonical tag ("en_us" gives "en-US", "eng" and "English" give "en"), or null for a blank
    /// value or one that is no language tag.
    /// </summary>
    public static string? Normalize(string? rawLanguage)
    {
        if (string.IsNullOrWhiteSpace(rawLanguage)) return null;
        var raw = rawLanguage.Trim().Replace('_', '-');
        // Only longer values are taken as names, so a two-letter code such as "yi" stays a code.
        if (raw.Length > 3 && KnownNames.Value.TryGetValue(raw, out var named)) return named;

        var parts = raw.Split('-', StringSplitOptions.RemoveEmptyEntries);
        var primary = parts[0].ToLowerInvariant();
        if (primary.Length == 3 && KnownNames.Value.TryGetValue(primary, out var twoLetter)) primary = twoLetter;
        if (primary.Length is < 2 or > 3 || !primary.All(char.IsAsciiLetter)) return null;

        // Script subtags are title case, regions upper case, anything else lower case.
        var subtags = parts.Skip(1).Select(p => p.Length switch
        {
            4 => char.ToUpperInvariant(p[0]) + p[1..].ToLowerInvariant(),
            2 => p.ToUpperInvariant(),
            3 when p.All(char.IsAsciiDigit) => p,
            _ => p.ToLowerInvariant(),
        });
        return string.Join('-', subtags.Prepend(primary));
    }

    /// <summary>
    /// The language part of a tag: "en-US" gives "en".
    /// </summary>
    public static string GetPrimarySubtag(string language)
    {
        var tag = Normalize(language) ?? language.Trim();
        var dash = tag.IndexOf('-');
        return dash < 0 ? tag : tag[..dash];
    }

    /// <summary>
    /// The browse group of a language value: every variant of one language shares it ("en",
    /// "en-GB", "eng" give "en"). Null when the value is no language tag.
    /// </summary>
    public static string? GetGroupKey(string? rawLanguage)
    {
        var tag = Normalize(rawLanguage);
        return tag is null ? null : GetPrimarySubtag(tag);
    }

    /// <summary>
    /// The language's name in the UI culture; "n/a" for a blank key, the key itself when it is no
    /// language tag.
    /// </summary>
    public static string ToDisplayName(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "n/a";
        var tag = Normalize(key);
        if (tag is null) return key;
        try
        {
            return CultureInfo.GetCultureInfo(tag).DisplayName;
        }
        catch (CultureNotFoundException)
        {
            return tag;
        }
    }

    public static bool IsSameLanguageFamily(string language, string otherLanguage)
        => string.Equals(GetPrimarySubtag(language), GetPrimarySubtag(otherLanguage), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first of the native, second and UI languages that is not the source's language, or null.
    /// </summary>
    public static string? ResolveTranslationLanguage(string sourceLanguage, string? nativeLanguage, string? secondLanguage, string? uiCulture)
        => ResolveTranslationLanguages(sourceLanguage, nativeLanguage, secondLanguage, uiCulture).FirstOrDefault();

    /// <summary>
    /// The native, second and UI languages, in that order, without the source's language and
    /// without repeats.
    /// </summary>
    public static IReadOnlyList<string> ResolveTranslationLanguages(string sourceLanguage, string? nativeLanguage, string? secondLanguage, string? uiCulture)
        => new[] { nativeLanguage, secondLanguage, uiCulture }
            .Select(Normalize)
            .OfType<string>()
            .Where(l => !IsSameLanguageFamily(sourceLanguage, l))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
