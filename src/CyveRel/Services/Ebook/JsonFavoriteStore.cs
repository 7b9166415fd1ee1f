/*
 * Keeps the user's favorite book ids in a JSON array file and an in-memory set. Every public
 * method goes through _gate, and toggle and replace hold it across their load, change and save.
 * With the default path, the file and cache follow AppDataPaths.CurrentUserId, and the cache is
 * dropped when that user changes. With an explicit path, the cache lasts until Reset.
 */
using System.Text.Json;

namespace CyveRel.Services.Ebook;

/// <summary>
/// お気に入りストアの JSON ファイル実装。
/// デフォルトは AppDataPaths でユーザ別ディレクトリ配下に置く。
/// 任意パスでインスタンス化することも可能(テスト・移行用)。
/// 複数コンポーネントから同時呼び出しされても書き込みが競合しないよう SemaphoreSlim で保護する。
/// </summary>
public sealed class JsonFavoriteStore : IFavoriteStore, IResettable
{
    private readonly string? _overridePath;

    /// <summary>
    /// Resolved on every access, so without an override each read or write uses the current user's
    /// directory.
    /// </summary>
    private string FilePath => _overridePath ?? AppDataPaths.CombineUser("favorites.json");
    private readonly SemaphoreSlim _gate = new(1, 1);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// AppDataPaths の解決順に従うデフォルトパスで実行する。
    /// </summary>
    public JsonFavoriteStore()
    {
        _overridePath = null;
    }

    /// <summary>
    /// テスト・移行用に明示的にパスを指定してインスタンス化する。
    /// </summary>
    /// <param name="filePath">お気に入りファイルのパス。</param>
    public JsonFavoriteStore(string filePath)
    {
        _overridePath = filePath;
    }

    /// <summary>
    /// The cached set and the user id it was loaded for; a null cache makes the next load read the
    /// file.
    /// </summary>
    private HashSet<string>? _cache;
    private string? _cacheUserId;

    /// <inheritdoc />
    public void Reset()
    {
        _cache = null;
        _cacheUserId = null;
    }

    /// <inheritdoc />
    public async Task<bool> IsFavoriteAsync(string bookId, CancellationToken ct = default)
    {
        var set = await LoadAsync(ct);
        return set.Contains(bookId);
    }

    /// <inheritdoc />
    public async Task ToggleFavoriteAsync(string bookId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var set = await LoadCoreAsync(ct);
            // Add returns false when the id is already present, so one call adds a missing id or
            // removes a present one.
            if (!set.Add(bookId))
                set.Remove(bookId);
            _cache = set;
            await SaveCoreAsync(set, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlySet<string>> GetFavoritesAsync(CancellationToken ct = default)
    {
        var set = await LoadAsync(ct);
        // The returned object is the cached set itself, so later toggles on the same cache are
        // visible through it.
        return set;
    }

    /// <inheritdoc />
    public async Task ReplaceFavoritesAsync(IReadOnlyCollection<string> bookIds, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bookIds);

        await _gate.WaitAsync(ct);
        try
        {
            // Blank or whitespace-only ids are dropped, and duplicates collapse under ordinal
            // comparison.
            var set = new HashSet<string>(bookIds.Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.Ordinal);
            _cache = set;
            await SaveCoreAsync(set, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<HashSet<string>> LoadAsync(CancellationToken ct)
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

    /// <summary>
    /// Callers must already hold _gate; this method takes no lock itself.
    /// </summary>
    private async Task<HashSet<string>> LoadCoreAsync(CancellationToken ct)
    {
        EnsureUserScopedCache();
        if (_cache is not null) return _cache;

        var path = FilePath;
        if (!File.Exists(path))
        {
            // A missing file yields an empty set; nothing is written until the first save.
            _cache = new HashSet<string>();
            return _cache;
        }

        // Invalid JSON leaves an empty set cached until Reset or a user switch. Other failures,
        // cancellation included, propagate and cache nothing.
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var list = await JsonSerializer.DeserializeAsync<List<string>>(stream, JsonOptions, ct);
            // A file holding JSON null also gives an empty set, and duplicates in the array
            // collapse.
            _cache = list is not null ? new HashSet<string>(list) : new HashSet<string>();
        }
        catch (JsonException)
        {
            // 破損時は空で開始
            _cache = new HashSet<string>();
        }

        return _cache;
    }

    private async Task SaveCoreAsync(HashSet<string> set, CancellationToken ct)
    {
        EnsureUserScopedCache();
        var path = FilePath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        // FileMode.Create truncates any existing file, and the array is written in the set's
        // enumeration order.
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        await JsonSerializer.SerializeAsync(stream, set.ToList(), JsonOptions, ct);
    }

    private void EnsureUserScopedCache()
    {
        // An explicit path is not per user, so user switches do not drop its cache.
        if (_overridePath is not null) return;

        var currentUser = AppDataPaths.CurrentUserId;
        // On the first call _cacheUserId is null, so a non-null current user drops the cache and
        // records that user.
        if (string.Equals(_cacheUserId, currentUser, StringComparison.Ordinal))
            return;

        // ユーザ切替 → キャッシュを破棄して次回 LoadAsync で再読込させる
        _cache = null;
        _cacheUserId = currentUser;
    }
}
