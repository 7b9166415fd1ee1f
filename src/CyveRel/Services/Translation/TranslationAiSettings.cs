/*
 * Value records for translation AI: the stored mode, provider, model and endpoint, plus a resolved
 * profile that adds an API key.
 */
namespace CyveRel.Services.Translation;

public sealed record TranslationAiSettings(
    TranslationAiMode Mode,
    string ProviderId,
    string ModelId,
    string Endpoint);

public sealed record TranslationAiProfile(
    string ProviderId,
    string ApiKey,
    string Endpoint,
    string ModelId,
    bool UsesAutoMode);
