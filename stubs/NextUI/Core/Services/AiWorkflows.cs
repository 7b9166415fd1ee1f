// Stand-in for NextUI.Core.Services' AI workflow settings: per-workflow AI provider, model and
// endpoint. A workflow in Auto mode uses the global AI profile ("Ai:ProviderId", "Ai:ApiKey",
// "Ai:Endpoint", "Ai:ModelId"); one in Custom mode uses its own values, from SetSettings or from
// "Ai:Workflows:<workflowId>:..." in the configuration, and takes any blank value, the API key
// included, from the global profile.
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;

namespace NextUI.Core.Services;

public static class AiWorkflowIds
{
    public const string Translation = "translation";
}

public enum AiWorkflowMode
{
    Auto = 0,
    Custom = 1,
}

public sealed record AiWorkflowSettings(
    AiWorkflowMode Mode,
    string ProviderId,
    string ModelId,
    string Endpoint);

public sealed record AiWorkflowProfile(
    string ProviderId,
    string ApiKey,
    string Endpoint,
    string ModelId,
    bool UsesAutoMode);

public interface IAiWorkflowSettingsStore
{
    AiWorkflowSettings GetSettings(string workflowId);

    void SetSettings(string workflowId, AiWorkflowSettings settings);
}

public interface IAiWorkflowProfileResolver
{
    AiWorkflowProfile Resolve(string workflowId);
}

public sealed class AiWorkflowSettingsStore : IAiWorkflowSettingsStore
{
    private readonly IConfiguration _configuration;
    private readonly ConcurrentDictionary<string, AiWorkflowSettings> _saved = new(StringComparer.Ordinal);

    public AiWorkflowSettingsStore(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Saved settings win; otherwise a workflow section in the configuration means Custom, and no
    /// section means Auto.
    /// </summary>
    public AiWorkflowSettings GetSettings(string workflowId)
    {
        if (_saved.TryGetValue(workflowId, out var saved))
        {
            return saved;
        }

        var section = _configuration.GetSection($"Ai:Workflows:{workflowId}");
        return new AiWorkflowSettings(
            section.Exists() ? AiWorkflowMode.Custom : AiWorkflowMode.Auto,
            section["ProviderId"] ?? string.Empty,
            section["ModelId"] ?? string.Empty,
            section["Endpoint"] ?? string.Empty);
    }

    public void SetSettings(string workflowId, AiWorkflowSettings settings) => _saved[workflowId] = settings;
}

public sealed class AiWorkflowProfileResolver : IAiWorkflowProfileResolver
{
    private readonly IConfiguration _configuration;
    private readonly IAiWorkflowSettingsStore _settings;

    public AiWorkflowProfileResolver(IConfiguration configuration, IAiWorkflowSettingsStore settings)
    {
        _configuration = configuration;
        _settings = settings;
    }

    public AiWorkflowProfile Resolve(string workflowId)
    {
        var global = _configuration.GetSection("Ai");
        var settings = _settings.GetSettings(workflowId);
        if (settings.Mode == AiWorkflowMode.Auto)
        {
            return new AiWorkflowProfile(
                global["ProviderId"] ?? string.Empty,
                global["ApiKey"] ?? string.Empty,
                global["Endpoint"] ?? string.Empty,
                global["ModelId"] ?? string.Empty,
                UsesAutoMode: true);
        }

        var workflow = _configuration.GetSection($"Ai:Workflows:{workflowId}");
        return new AiWorkflowProfile(
            Pick(settings.ProviderId, global["ProviderId"]),
            Pick(workflow["ApiKey"], global["ApiKey"]),
            Pick(settings.Endpoint, global["Endpoint"]),
            Pick(settings.ModelId, global["ModelId"]),
            UsesAutoMode: false);
    }

    private static string Pick(string? own, string? fallback) =>
        string.IsNullOrWhiteSpace(own) ? fallback ?? string.Empty : own;
}
