using System.Collections.Concurrent;

namespace CyveRel.Services;

public enum ViewLayoutMode
{
    List,
    Grid
}

/// <summary>
/// Remembers the list or grid choice of each page, by key (for example "my-library" or
/// "collection:{id}"), for the program's lifetime. A key never set gives List.
/// </summary>
public sealed class LayoutModeStore
{
    private readonly ConcurrentDictionary<string, ViewLayoutMode> _modes = new(StringComparer.Ordinal);

    public ViewLayoutMode GetMode(string key) =>
        _modes.TryGetValue(key, out var mode) ? mode : ViewLayoutMode.List;

    public void SetMode(string key, ViewLayoutMode mode) => _modes[key] = mode;
}
