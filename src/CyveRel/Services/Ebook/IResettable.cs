namespace CyveRel.Services.Ebook;

/// <summary>
/// A per-user store that drops what it holds in memory, so the next call reads the current
/// user's files.
/// </summary>
public interface IResettable
{
    void Reset();
}
