/*
 * Declares a synchronous get and set of the translation AI settings.
 */
namespace CyveRel.Services.Translation;

public interface ITranslationAiSettingsStore
{
    TranslationAiSettings GetSettings();
    void SetSettings(TranslationAiSettings settings);
}
