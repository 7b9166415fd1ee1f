// Stand-in for NxReader.NlpPlugins.INlpPluginConfig (the maker's NLP plugins): the AI profile and
// languages a host gives the NLP plugins.
namespace NxReader.NlpPlugins;

public interface INlpPluginConfig
{
    string AiProviderId { get; }
    string AiApiKey { get; }
    string AiEndpoint { get; }
    string AiModel { get; }
    string NativeLanguage { get; }
    string SecondLanguage { get; }
}
