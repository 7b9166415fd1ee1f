/*
 * Persists saved web articles, named collections and the links between them in a single SQLite
 * file, placed in the directory given to the test constructor or otherwise in the user's app-data
 * location. Each public method opens its own short-lived connection through Open, which also
 * creates the directory, and disposes it before returning, so no connection is shared between
 * calls. InitializeAsync sets the journal mode, creates the three tables and runs the column
 * migration; the other methods rely on those tables already existing, so it must run first.
 * Timestamps are stored as round-trip "O" text and parsed back with DateTimeOffset.Parse. Deletes
 * remove link rows before the article or collection row.
 */
using Microsoft.Data.Sqlite;

namespace CyveRel.Services.WebReader;

/// <summary>
/// SQLite implementation of <see cref="IWebArticleStore"/> storing saved articles in web-reader.db.
/// </summary>
public sealed class SqliteWebArticleStore : IWebArticleStore
{
    /// <summary>
    /// When set, the database lives in this directory instead of the user app-data path; only the
    /// directory constructor sets it.
    /// </summary>
    private readonly string? _overrideDir;
    /// <summary>
    /// Volatile so the unlocked fast-path check in InitializeAsync sees the write made under the
    /// lock by another thread.
    /// </summary>
    private volatile bool _dbInitialized;
    /// <summary>
    /// Path the schema was last created at; InitializeAsync compares it with DbPath so that a
    /// different resolved path triggers initialization again.
    /// </summary>
    private string? _initializedDbPath;

    /// <summary>
    /// Recomputed on every access rather than cached, which is why InitializeAsync re-reads and
    /// compares it.
    /// </summary>
    private string DbPath
    {
        get
        {
            if (_overrideDir is not null)
                return System.IO.Path.Combine(_overrideDir, "web-reader.db");

            return AppDataPaths.CombineUser("web-reader.db");
        }
    }

    /// <summary>
    /// A count of one makes this a mutex, so concurrent first calls do not run the schema
    /// statements at the same time.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public SqliteWebArticleStore() { }

    /// <summary>For testing with a custom directory.</summary>
    public SqliteWebArticleStore(string directory)
        => _overrideDir = directory;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        var currentDbPath = DbPath;
        // Fast path taken without the lock once this path has been initialized; the comparison
        // ignores case.
        if (_dbInitialized && string.Equals(_initializedDbPath, currentDbPath, StringComparison.OrdinalIgnoreCase))
            return;

        await _initLock.WaitAsync(ct);
        try
        {
            // Read again after acquiring the lock, because another caller may have finished
            // initialization while this one waited.
            currentDbPath = DbPath;
            if (_dbInitialized && string.Equals(_initializedDbPath, currentDbPath, StringComparison.OrdinalIgnoreCase))
                return;

            await using var conn = Open();
            await conn.OpenAsync(ct);

            var pragma = conn.CreateCommand();
            // WAL mode is stored in the database file and persists for later connections, while
            // synchronous is a per-connection setting and applies only to this connection.
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
            await pragma.ExecuteNonQueryAsync(ct);

            var create = conn.CreateCommand();
            // IF NOT EXISTS makes reruns harmless. There are no foreign keys, so the delete
            // methods remove link rows themselves. The composite primary key allows each article
            // to appear once per collection, which AddToCollectionAsync relies on.
            create.CommandText = """
CREATE TABLE IF NOT EXISTS web_articles(
    id TEXT PRIMARY KEY,
    url TEXT NOT NULL,
    title TEXT NOT NULL,
    author TEXT,
    site_name TEXT,
    excerpt TEXT,
    language TEXT,
    published_time TEXT,
    saved_at TEXT NOT NULL,
    content_html TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_web_articles_url ON web_articles(url);
CREATE INDEX IF NOT EXISTS idx_web_articles_saved_at ON web_articles(saved_at);

CREATE TABLE IF NOT EXISTS web_collections(
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL,
    color TEXT,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS web_collection_articles(
    collection_id TEXT NOT NULL,
    article_id TEXT NOT NULL,
    added_at TEXT NOT NULL,
    PRIMARY KEY(collection_id, article_id)
);
CREATE INDEX IF NOT EXISTS idx_wca_article ON web_collection_articles(article_id);
""";
            await create.ExecuteNonQueryAsync(ct);

            // Migration: add last_read_at column (ignore if already exists)
            var migrate = conn.CreateCommand();
            // last_read_at is absent from CREATE TABLE, so new and existing databases both gain it
            // here; on every later run the ALTER fails and is swallowed.
            migrate.CommandText = "ALTER TABLE web_articles ADD COLUMN last_read_at TEXT;";
            try { await migrate.ExecuteNonQueryAsync(ct); }
            catch (SqliteException) { /* column already exists */ }

            // Flags are set only after every statement succeeded, so an exception leaves the store
            // uninitialized and the next call retries.
            _dbInitialized = true;
            _initializedDbPath = currentDbPath;
        }
        finally
        {
            // Released in finally so a failure or cancellation after the wait does not block later
            // callers.
            _initLock.Release();
        }
    }

    // ---------------------------------------------------------------------------
    // Articles
    // ---------------------------------------------------------------------------

    public async Task SaveArticleAsync(WebArticle article, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        // Upsert keyed on id: an existing row has every column replaced, including saved_at and
        // last_read_at, so resaving an article whose LastReadAt is null clears it. Collection
        // links are untouched because they refer only to the id.
        cmd.CommandText = """
INSERT INTO web_articles(id, url, title, author, site_name, excerpt, language, published_time, saved_at, content_html, last_read_at)
VALUES($id, $url, $title, $author, $site_name, $excerpt, $language, $published_time, $saved_at, $content_html, $last_read_at)
ON CONFLICT(id) DO UPDATE SET
    url = excluded.url,
    title = excluded.title,
    author = excluded.author,
    site_name = excluded.site_name,
    excerpt = excluded.excerpt,
    language = excluded.language,
    published_time = excluded.published_time,
    saved_at = excluded.saved_at,
    content_html = excluded.content_html,
    last_read_at = excluded.last_read_at
""";
        cmd.Parameters.AddWithValue("$id", article.Id);
        cmd.Parameters.AddWithValue("$url", article.Url);
        cmd.Parameters.AddWithValue("$title", article.Title);
        // Null optional fields are passed as DBNull and stored as SQL NULL, which ReadArticle maps
        // back to null.
        cmd.Parameters.AddWithValue("$author", (object?)article.Author ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$site_name", (object?)article.SiteName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$excerpt", (object?)article.Excerpt ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$language", (object?)article.Language ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$published_time", (object?)article.PublishedTime ?? DBNull.Value);
        // The "O" format keeps the offset and fractional seconds, so ReadArticle restores the same
        // instant; ORDER BY saved_at compares these strings as text.
        cmd.Parameters.AddWithValue("$saved_at", article.SavedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$content_html", article.ContentHtml);
        cmd.Parameters.AddWithValue("$last_read_at", article.LastReadAt.HasValue ? article.LastReadAt.Value.ToString("O") : DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<WebArticle?> GetArticleAsync(string articleId, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        // Column order must match the indexes ReadArticle reads.
        cmd.CommandText = "SELECT id, url, title, author, site_name, excerpt, language, published_time, saved_at, content_html, last_read_at FROM web_articles WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", articleId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // An unknown id yields no row and the method returns null.
        if (!await reader.ReadAsync(ct))
            return null;

        return ReadArticle(reader);
    }

    public async Task<IReadOnlyList<WebArticle>> ListArticlesAsync(CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        // Newest first, by text order of the stored saved_at strings.
        cmd.CommandText = "SELECT id, url, title, author, site_name, excerpt, language, published_time, saved_at, content_html, last_read_at FROM web_articles ORDER BY saved_at DESC";

        var list = new List<WebArticle>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            list.Add(ReadArticle(reader));
        return list;
    }

    public async Task DeleteArticleAsync(string articleId, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        // Link rows go first, since nothing in the schema removes them when an article is deleted.
        // An unknown id deletes nothing and raises no error.
        var delLinks = conn.CreateCommand();
        delLinks.CommandText = "DELETE FROM web_collection_articles WHERE article_id = $id";
        delLinks.Parameters.AddWithValue("$id", articleId);
        await delLinks.ExecuteNonQueryAsync(ct);

        var delArticle = conn.CreateCommand();
        delArticle.CommandText = "DELETE FROM web_articles WHERE id = $id";
        delArticle.Parameters.AddWithValue("$id", articleId);
        await delArticle.ExecuteNonQueryAsync(ct);
    }

    public async Task UpdateLastReadAtAsync(string articleId, DateTimeOffset time, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        // Affects no row and raises no error if the id does not exist.
        cmd.CommandText = "UPDATE web_articles SET last_read_at = $time WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", articleId);
        cmd.Parameters.AddWithValue("$time", time.ToString("O"));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<bool> ArticleExistsByUrlAsync(string url, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM web_articles WHERE url = $url LIMIT 1";
        cmd.Parameters.AddWithValue("$url", url);
        // ExecuteScalar yields null when there is no row, so any article with this URL gives true;
        // url is indexed but not unique.
        var result = await cmd.ExecuteScalarAsync(ct);
        return result is not null;
    }

    public async Task<WebArticle?> GetArticleByUrlAsync(string url, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        // LIMIT 1 with no ORDER BY: when several articles share the URL, SQL does not define which
        // one is returned.
        cmd.CommandText = "SELECT id, url, title, author, site_name, excerpt, language, published_time, saved_at, content_html, last_read_at FROM web_articles WHERE url = $url LIMIT 1";
        cmd.Parameters.AddWithValue("$url", url);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            return null;

        return ReadArticle(reader);
    }

    // ---------------------------------------------------------------------------
    // Collections
    // ---------------------------------------------------------------------------

    public async Task SaveCollectionAsync(WebCollection collection, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        // Upsert keyed on id; created_at is overwritten too, which moves the collection in
        // ListCollectionsAsync ordering.
        cmd.CommandText = """
INSERT INTO web_collections(id, name, color, created_at)
VALUES($id, $name, $color, $created_at)
ON CONFLICT(id) DO UPDATE SET
    name = excluded.name,
    color = excluded.color,
    created_at = excluded.created_at
""";
        cmd.Parameters.AddWithValue("$id", collection.Id);
        cmd.Parameters.AddWithValue("$name", collection.Name);
        cmd.Parameters.AddWithValue("$color", (object?)collection.Color ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$created_at", collection.CreatedAt.ToString("O"));

        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<WebCollection>> ListCollectionsAsync(CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        // Oldest first, by text order of created_at.
        cmd.CommandText = "SELECT id, name, color, created_at FROM web_collections ORDER BY created_at ASC";

        var list = new List<WebCollection>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Columns are passed positionally; a NULL color becomes null.
            list.Add(new WebCollection(
                reader.GetString(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                DateTimeOffset.Parse(reader.GetString(3))));
        }
        return list;
    }

    public async Task DeleteCollectionAsync(string collectionId, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        // Membership rows are removed first; the articles themselves remain.
        var delLinks = conn.CreateCommand();
        delLinks.CommandText = "DELETE FROM web_collection_articles WHERE collection_id = $id";
        delLinks.Parameters.AddWithValue("$id", collectionId);
        await delLinks.ExecuteNonQueryAsync(ct);

        var delCol = conn.CreateCommand();
        delCol.CommandText = "DELETE FROM web_collections WHERE id = $id";
        delCol.Parameters.AddWithValue("$id", collectionId);
        await delCol.ExecuteNonQueryAsync(ct);
    }

    public async Task UpdateCollectionAsync(string collectionId, string name, string? color, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        // Unlike SaveCollectionAsync, created_at is left unchanged.
        cmd.CommandText = "UPDATE web_collections SET name = $name, color = $color WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", collectionId);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$color", (object?)color ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task AddToCollectionAsync(string collectionId, string articleId, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        // OR IGNORE with the composite key makes re-adding a no-op that keeps the original
        // added_at. Whether the collection or article exists is not checked.
        cmd.CommandText = """
INSERT OR IGNORE INTO web_collection_articles(collection_id, article_id, added_at)
VALUES($collection_id, $article_id, $added_at)
""";
        cmd.Parameters.AddWithValue("$collection_id", collectionId);
        cmd.Parameters.AddWithValue("$article_id", articleId);
        // Always UTC, so every added_at string has the same offset and text ordering in
        // GetCollectionArticlesAsync matches time order.
        cmd.Parameters.AddWithValue("$added_at", DateTimeOffset.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task RemoveFromCollectionAsync(string collectionId, string articleId, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM web_collection_articles WHERE collection_id = $collection_id AND article_id = $article_id";
        cmd.Parameters.AddWithValue("$collection_id", collectionId);
        cmd.Parameters.AddWithValue("$article_id", articleId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<WebArticle>> GetCollectionArticlesAsync(string collectionId, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        // The inner join drops link rows whose article no longer exists; the most recently added
        // articles come first.
        cmd.CommandText = """
SELECT a.id, a.url, a.title, a.author, a.site_name, a.excerpt, a.language, a.published_time, a.saved_at, a.content_html, a.last_read_at
FROM web_articles a
INNER JOIN web_collection_articles ca ON ca.article_id = a.id
WHERE ca.collection_id = $collection_id
ORDER BY ca.added_at DESC
""";
        cmd.Parameters.AddWithValue("$collection_id", collectionId);

        var list = new List<WebArticle>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            list.Add(ReadArticle(reader));
        return list;
    }

    public async Task<IReadOnlyList<string>> GetArticleCollectionIdsAsync(string articleId, CancellationToken ct = default)
    {
        await using var conn = Open();
        await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        // No ORDER BY, so the order of the returned ids is not defined.
        cmd.CommandText = "SELECT collection_id FROM web_collection_articles WHERE article_id = $article_id";
        cmd.Parameters.AddWithValue("$article_id", articleId);

        var list = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            list.Add(reader.GetString(0));
        return list;
    }

    // ---------------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------------

    private SqliteConnection Open()
    {
        var dbPath = DbPath;
        // DbPath always combines a directory with the file name, so the directory part is
        // non-null; CreateDirectory does nothing if it already exists.
        var dir = System.IO.Path.GetDirectoryName(dbPath)!;
        System.IO.Directory.CreateDirectory(dir);
        return new SqliteConnection($"Data Source={dbPath}");
    }

    /// <summary>
    /// Expects the eleven article columns in the fixed order used by every article SELECT here; NOT
    /// NULL columns are read directly, nullable ones are checked with IsDBNull first.
    /// </summary>
    private static WebArticle ReadArticle(SqliteDataReader reader)
    {
        var id = reader.GetString(0);
        var url = reader.GetString(1);
        var title = reader.GetString(2);
        string? author = reader.IsDBNull(3) ? null : reader.GetString(3);
        string? siteName = reader.IsDBNull(4) ? null : reader.GetString(4);
        string? excerpt = reader.IsDBNull(5) ? null : reader.GetString(5);
        string? language = reader.IsDBNull(6) ? null : reader.GetString(6);
        string? publishedTime = reader.IsDBNull(7) ? null : reader.GetString(7);
        var savedAt = DateTimeOffset.Parse(reader.GetString(8));
        var contentHtml = reader.GetString(9);
        // Index 10 is the migrated last_read_at column; NULL means the article has never been
        // marked read.
        DateTimeOffset? lastReadAt = reader.IsDBNull(10) ? null : DateTimeOffset.Parse(reader.GetString(10));

        return new WebArticle(id, url, title, author, siteName, excerpt, language, publishedTime, savedAt, contentHtml, lastReadAt);
    }
}
