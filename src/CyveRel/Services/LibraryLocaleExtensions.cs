using NextUI.Core;

namespace CyveRel.Services;

public static class LibraryLocaleExtensions
{
    /// <summary>
    /// Adds the app's translation table to NextUI's localizer, at the given order among its
    /// sources. A key the table lacks is left to the other sources.
    /// </summary>
    public static void AddLibraryLocales(int order) =>
        NextUILocalizer.AddLocaleSource(order, (culture, key) =>
            AppTranslations.Get(culture, key) is var text && text != key ? text : null);
}
