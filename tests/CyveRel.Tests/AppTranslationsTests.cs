/*
 * Checks that AppTranslations.Get gives the text for a known language, falls back to English for
 * an unknown language, and returns an unknown key as itself.
 */
using CyveRel.Services;

namespace CyveRel.Tests;

public class AppTranslationsTests
{
    [Fact]
    public void Get_FallsBackToEnglishThenToTheKey()
    {
        Assert.Equal("Startseite", AppTranslations.Get("de-DE", "Nav.Home"));
        Assert.Equal("Home", AppTranslations.Get("fr-FR", "Nav.Home"));
        Assert.Equal("Settings", AppTranslations.Get("ar-EG", "Nav.Settings"));
        Assert.Equal("Nav.Hme", AppTranslations.Get("de-DE", "Nav.Hme"));
    }
}
