using System.Text.Json;

namespace CyveRel.Services.Ebook;

/// <summary>
/// ライブラリインデックスを保持する JSON ファイルベースのストア実装。
/// デフォルトは AppDataPaths でユーザ別ディレクトリ配下に置く。
/// 環境変数 <c>CYVEREL_LIBRARY_INDEX_PATH</c> が設定されていればそのパスを使う。
/// 複数コンポーネントから同時呼び出しされても書き込みが競合しないよう SemaphoreSlim で保護する。
/// </summary>
public sealed class JsonLibraryIndexStore : ILibraryIndexStore, IResettable
{
    /// <summary>
    /// インデックスファイルのパスを上書きする環境変数名。
    /// </summary>
    public const string IndexPathEnvVar = "CYVEREL_LIBRARY_INDEX_PATH";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly string? _overridePath;

    private string IndexFilePath => _overridePath ?? AppDataPaths.CombineUser("ebook-library-index.json");
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Held across the load and the save of a collection change, so two changes do not overwrite
    /// each other.
    /// </summary>
    private readonly SemaphoreSlim _updateGate = new(1, 1);

    /// <summary>
    /// 環境変数が設定されていればそのパスを、未設定なら AppDataPaths の解決順に従うデフォルトパスを使う。
    /// </summary>
    public JsonLibraryIndexStore()
    {
        var envPath = Environment.GetEnvironmentVariable(IndexPathEnvVar);
        // The variable is read only once, at construction. A blank value counts as unset.
        _overridePath = !string.IsNullOrWhiteSpace(envPath) ? envPath : null;
    }

    /// <summary>キャッシュを持たないため何もしない。</summary>
    public void Reset()
    {
    }

    /// <inheritdoc />
    public async Task<LibraryIndexSnapshot> LoadAsync(CancellationToken cancellationToken = default)
    {
        // The path is captured before waiting on the gate.
        var path = IndexFilePath;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(path))
                return LibraryIndexSnapshot.Empty;

            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A JSON null yields Empty, and so does a file that is not valid JSON (caught below). A
            // read that fails, or is cancelled, throws, so no caller saves an empty index over it.
            var snapshot = await JsonSerializer.DeserializeAsync<LibraryIndexSnapshot>(stream, JsonOptions, cancellationToken);
            return snapshot ?? LibraryIndexSnapshot.Empty;
        }
        catch (JsonException)
        {
            // 破損時は空インデックスで開始
            return LibraryIndexSnapshot.Empty;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(LibraryIndexSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        var path = IndexFilePath;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            await JsonSerializer.SerializeAsync(stream, snapshot, JsonOptions, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task AddCollectionBookAsync(
        string collectionId, string bookId,
        CancellationToken cancellationToken = default)
    {
        // Load and save each take the gate on their own; the update gate keeps other collection
        // changes out in between.
        await _updateGate.WaitAsync(cancellationToken);
        try
        {
            var snap = await LoadAsync(cancellationToken);
            // Null Collections counts as empty. A bookId already present is not added twice. The
            // file is rewritten even when no collection matches collectionId.
            var updated = (snap.Collections ?? []).Select(c =>
                c.Id == collectionId && !c.BookIds.Contains(bookId)
                    ? c with { BookIds = c.BookIds.Append(bookId).ToList() }
                    : c).ToList();
            await SaveAsync(snap with { Collections = updated }, cancellationToken);
        }
        finally
        {
            _updateGate.Release();
        }
    }

    public async Task RemoveCollectionBookAsync(
        string collectionId, string bookId,
        CancellationToken cancellationToken = default)
    {
        await _updateGate.WaitAsync(cancellationToken);
        try
        {
            var snap = await LoadAsync(cancellationToken);
            // Every occurrence of bookId is removed from the matching collection.
            var updated = (snap.Collections ?? []).Select(c =>
                c.Id == collectionId
                    ? c with { BookIds = c.BookIds.Where(id => id != bookId).ToList() }
                    : c).ToList();
            await SaveAsync(snap with { Collections = updated }, cancellationToken);
        }
        finally
        {
            _updateGate.Release();
        }
    }

    /// <summary>
    /// デフォルトのインデックスファイルパスを返す(現在のユーザ配下)。
    /// </summary>
    public static string GetDefaultIndexPath()
    {
        // This ignores CYVEREL_LIBRARY_INDEX_PATH, so it can differ from the path an instance
        // actually uses.
        return AppDataPaths.CombineUser("ebook-library-index.json");
    }
}
