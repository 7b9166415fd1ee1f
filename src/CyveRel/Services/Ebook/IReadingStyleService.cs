namespace CyveRel.Services.Ebook;

/// <summary>
/// The current user's reading style settings, with a notice after each save.
/// </summary>
public interface IReadingStyleService
{
    /// <summary>
    /// Raised after a successful save, with the sender passed to SaveAsync (or null).
    /// </summary>
    event Action<object?>? SettingsChanged;
    Task<ReadingStyleSettings> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(ReadingStyleSettings settings, CancellationToken ct = default);
    Task SaveAsync(ReadingStyleSettings settings, object? sender, CancellationToken ct = default);
}

/// <summary>
/// Reading style settings, stored as JSON per user. No style value is read in this program yet,
/// so the record holds none.
/// </summary>
public sealed record ReadingStyleSettings
{
    public static ReadingStyleSettings Default { get; } = new();
}
