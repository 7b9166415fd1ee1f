/*
 * Maps translation AI settings to and from the shared workflow settings store under the
 * translation workflow ID. The mode enum is converted by casting, and the three strings are copied
 * unchanged.
 */
using NextUI.Core.Services;

namespace CyveRel.Services.Translation;

public sealed class TranslationAiSettingsStore : ITranslationAiSettingsStore
{
    private readonly IAiWorkflowSettingsStore _store;

    public TranslationAiSettingsStore(IAiWorkflowSettingsStore store)
    {
        _store = store;
    }

    public TranslationAiSettings GetSettings()
    {
        var settings = _store.GetSettings(AiWorkflowIds.Translation);
        // An enum cast keeps the numeric value, so this maps correctly only while
        // TranslationAiMode and AiWorkflowMode assign the same numbers to matching modes.
        return new TranslationAiSettings(
            (TranslationAiMode)settings.Mode,
            settings.ProviderId,
            settings.ModelId,
            settings.Endpoint);
    }

    public void SetSettings(TranslationAiSettings settings)
    {
        _store.SetSettings(
            AiWorkflowIds.Translation,
            new AiWorkflowSettings(
                (AiWorkflowMode)settings.Mode,
                settings.ProviderId,
                settings.ModelId,
                settings.Endpoint));
    }
}
