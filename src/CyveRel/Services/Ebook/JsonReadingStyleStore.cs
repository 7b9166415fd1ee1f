/*
 * Loads and saves a single ReadingStyleSettings object as JSON in the current user's app-data
 * directory, caching it per user. Both SaveAsync overloads update the cache and write the file
 * under _gate, then raise SettingsChanged after the gate is released. Any failure while reading,
 * not only bad JSON, falls back to ReadingStyleSettings.Default.
 */
using System.Text.Json;

namespace CyveRel.Services.Ebook;

/// <summary>
/// 読書スタイル設定ストアの JSON ファイル実装。
/// デフォルトは AppDataPaths でユーザ別ディレクトリ配下に置く。
/// 複数コンポーネントから同時呼び出しされても書き込みが競合しないよう SemaphoreSlim で保護する。
///
/// SettingsChanged イベントで Save/SaveAsync 成功後にリスナへ通知する。
/// </summary>
public sealed class JsonReadingStyleStore : IReadingStyleService, IResettable
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <inheritdoc />
    public event Action<object?>? SettingsChanged;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// The cached settings and the user they belong to; EnsureUserScopedCache drops the cache when
    /// AppDataPaths.CurrentUserId changes.
    /// </summary>
    private ReadingStyleSettings? _cache;
    private string? _cacheUserId;

    /// <summary>
    /// There is no path override here, so the file always follows the current user.
    /// </summary>
    private string FilePath => AppDataPaths.CombineUser("reading-style-settings.json");

    /// <inheritdoc />
    public void Reset()
    {
        _cache = null;
        _cacheUserId = null;
    }

    /// <inheritdoc />
    public async Task<ReadingStyleSettings> LoadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return await LoadCoreAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(ReadingStyleSettings settings, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The cache takes the new settings before the write; if the write throws, the cache
            // keeps them and SettingsChanged is not raised.
            _cache = settings;
            await SaveCoreAsync(settings, ct);
        }
        finally
        {
            _gate.Release();
        }

        // Save 成功後に通知する
        SettingsChanged?.Invoke(null);
    }

    /// <inheritdoc />
    public async Task SaveAsync(ReadingStyleSettings settings, object? sender, CancellationToken ct = default)
    {
        // Same as the overload above, except that listeners receive sender as the event argument
        // instead of null.
        await _gate.WaitAsync(ct);
        try
        {
            _cache = settings;
            await SaveCoreAsync(settings, ct);
        }
        finally
        {
            _gate.Release();
        }

        // Save 成功後にリスナへ通知する。
        SettingsChanged?.Invoke(sender);
    }

    /// <summary>
    /// Callers must hold _gate.
    /// </summary>
    private async Task<ReadingStyleSettings> LoadCoreAsync(CancellationToken ct)
    {
        EnsureUserScopedCache();
        if (_cache is not null) return _cache;

        var path = FilePath;
        if (!File.Exists(path))
        {
            // A missing file gives Default, which is cached but not written to disk.
            _cache = ReadingStyleSettings.Default;
            return _cache;
        }

        // The catch below takes every exception, cancellation included, and caches Default in its
        // place.
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var loaded = await JsonSerializer.DeserializeAsync<ReadingStyleSettings>(stream, JsonOptions, ct);
            // A JSON null also gives Default.
            _cache = loaded ?? ReadingStyleSettings.Default;
        }
        catch
        {
            // I/O エラー・JSON 破損は既定値で開始
            _cache = ReadingStyleSettings.Default;
        }

        return _cache;
    }

    private async Task SaveCoreAsync(ReadingStyleSettings settings, CancellationToken ct)
    {
        EnsureUserScopedCache();
        var path = FilePath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        // FileMode.Create truncates any existing file before the new settings are written.
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, ct);
    }

    private void EnsureUserScopedCache()
    {
        var currentUser = AppDataPaths.CurrentUserId;
        if (string.Equals(_cacheUserId, currentUser, StringComparison.Ordinal))
            return;

        // ユーザ切替 → キャッシュを破棄して次回 LoadAsync で再読込させる
        _cache = null;
        _cacheUserId = currentUser;
    }
}
