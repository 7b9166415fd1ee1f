/*
 * Supplies the NLP plugins with AI connection details from the translation profile resolver, and
 * with fixed native and second languages that ignore app settings.
 */
using CyveRel.Services.Translation;
using NxReader.NlpPlugins;

namespace CyveRel.Services.ReaderHost;

public sealed class CyveRelNlpPluginConfig : INlpPluginConfig
{
    private readonly ITranslationAiProfileResolver _resolver;

    public CyveRelNlpPluginConfig(ITranslationAiProfileResolver resolver)
    {
        _resolver = resolver;
    }

    /// <summary>
    /// Each property calls Resolve again on every read; nothing is cached here.
    /// </summary>
    public string AiProviderId => _resolver.Resolve().ProviderId;
    public string AiApiKey => _resolver.Resolve().ApiKey;
    public string AiEndpoint => _resolver.Resolve().Endpoint;
    public string AiModel => _resolver.Resolve().ModelId;
    public string NativeLanguage => "zh";
    public string SecondLanguage => "en";
}
