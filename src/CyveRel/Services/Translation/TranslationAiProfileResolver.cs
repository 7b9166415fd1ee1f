/*
 * Adapts the shared workflow profile resolver to the translation-specific interface. On each call
 * it resolves the profile named "translation" and copies its five fields into a new
 * TranslationAiProfile.
 */
using NextUI.Core.Services;

namespace CyveRel.Services.Translation;

public sealed class TranslationAiProfileResolver : ITranslationAiProfileResolver
{
    private readonly IAiWorkflowProfileResolver _resolver;

    public TranslationAiProfileResolver(IAiWorkflowProfileResolver resolver)
    {
        _resolver = resolver;
    }

    public TranslationAiProfile Resolve()
    {
        var profile = _resolver.Resolve("translation");
        return new TranslationAiProfile(
            profile.ProviderId,
            profile.ApiKey,
            profile.Endpoint,
            profile.ModelId,
            profile.UsesAutoMode);
    }
}
