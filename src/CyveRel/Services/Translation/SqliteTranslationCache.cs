/*
 * Stores sentence translations in a SQLite table keyed by content, sentence, source language and
 * target language. The constructor creates the table if it is absent, so the schema exists before
 * any load, save or delete. Each method opens its own connection and disposes it when finished; no
 * connection is shared between calls. Loads and deletes over sentence lists bind one numbered
 * parameter per ID, and saves overwrite any existing row with the same key.
 */
using Microsoft.Data.Sqlite;
using NxNlp.Translation;

namespace CyveRel.Services.Translation;

/// <summary>
/// ITranslationCache の SQLite 実装。
/// DB ファイルはローカルフォルダ内に永続化する。
/// </summary>
public sealed class SqliteTranslationCache : ITranslationCache
{
    /// <summary>
    /// Built once from the path; every method opens a fresh connection from it.
    /// </summary>
    private readonly string _connectionString;

    public SqliteTranslationCache(string dbPath)
    {
        _connectionString = $"Data Source={dbPath}";
        // This runs synchronously in the constructor, so creating the cache touches the database
        // file, and an open or SQL failure surfaces as a constructor exception.
        InitializeDatabase();
    }

    private void InitializeDatabase()
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The four-column primary key allows one translation per sentence, language pair and
        // content, and created_at defaults to SQLite's current UTC time as text.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS translation_cache (
                content_id TEXT NOT NULL,
                sentence_id TEXT NOT NULL,
                source_lang TEXT NOT NULL,
                target_lang TEXT NOT NULL,
                translation TEXT NOT NULL,
                created_at TEXT NOT NULL DEFAULT (datetime('now')),
                PRIMARY KEY (content_id, sentence_id, source_lang, target_lang)
            )
            """;
        cmd.ExecuteNonQuery();
    }

    public async Task<Dictionary<string, string>> LoadAsync(
        string contentId,
        IEnumerable<string> sentenceIds,
        string sourceLang,
        string targetLang,
        CancellationToken ct = default)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // The list is materialized once because it is counted, enumerated for placeholder names
        // and indexed for parameter values.
        var ids = sentenceIds.ToList();
        // An empty ID list returns an empty map without opening a connection.
        if (ids.Count == 0) return result;

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        // For three IDs this yields "@id0,@id1,@id2", so only parameter names enter the SQL text
        // and the values are bound below.
        var placeholders = string.Join(",", ids.Select((_, i) => $"@id{i}"));
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT sentence_id, translation FROM translation_cache
            WHERE content_id = @cid AND source_lang = @src AND target_lang = @tgt
            AND sentence_id IN ({placeholders})
            """;
        cmd.Parameters.AddWithValue("@cid", contentId);
        cmd.Parameters.AddWithValue("@src", sourceLang);
        cmd.Parameters.AddWithValue("@tgt", targetLang);
        for (int i = 0; i < ids.Count; i++)
            cmd.Parameters.AddWithValue($"@id{i}", ids[i]);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // IDs with no stored row are simply absent from the result, so a missing key means a
            // cache miss; a duplicated input ID still matches only its one row.
            result[reader.GetString(0)] = reader.GetString(1);
        }
        return result;
    }

    public async Task SaveAsync(
        string contentId,
        string sentenceId,
        string sourceLang,
        string targetLang,
        string translation,
        CancellationToken ct = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // INSERT OR REPLACE overwrites a row with the same four-part key and resets its created_at
        // to the current time.
        cmd.CommandText = """
            INSERT OR REPLACE INTO translation_cache
            (content_id, sentence_id, source_lang, target_lang, translation, created_at)
            VALUES (@cid, @sid, @src, @tgt, @trans, datetime('now'))
            """;
        cmd.Parameters.AddWithValue("@cid", contentId);
        cmd.Parameters.AddWithValue("@sid", sentenceId);
        cmd.Parameters.AddWithValue("@src", sourceLang);
        cmd.Parameters.AddWithValue("@tgt", targetLang);
        cmd.Parameters.AddWithValue("@trans", translation);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task InvalidateAsync(
        string contentId,
        IEnumerable<string> sentenceIds,
        string sourceLang,
        string targetLang,
        CancellationToken ct = default)
    {
        // This uses the same empty-list short-circuit and numbered-parameter scheme as LoadAsync,
        // and rows outside the list are left untouched.
        var ids = sentenceIds.ToList();
        if (ids.Count == 0) return;

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        var placeholders = string.Join(",", ids.Select((_, i) => $"@id{i}"));
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            DELETE FROM translation_cache
            WHERE content_id = @cid AND source_lang = @src AND target_lang = @tgt
            AND sentence_id IN ({placeholders})
            """;
        cmd.Parameters.AddWithValue("@cid", contentId);
        cmd.Parameters.AddWithValue("@src", sourceLang);
        cmd.Parameters.AddWithValue("@tgt", targetLang);
        for (int i = 0; i < ids.Count; i++)
            cmd.Parameters.AddWithValue($"@id{i}", ids[i]);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// 指定コンテンツ・言語ペアの全エントリを削除する（キャッシュクリア UI 用）。
    /// </summary>
    public async Task InvalidateAllAsync(
        string contentId,
        string sourceLang,
        string targetLang,
        CancellationToken ct = default)
    {
        // Unlike InvalidateAsync, this takes no ID list, so it removes every sentence of the
        // content for this single language pair.
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            DELETE FROM translation_cache
            WHERE content_id = @cid AND source_lang = @src AND target_lang = @tgt
            """;
        cmd.Parameters.AddWithValue("@cid", contentId);
        cmd.Parameters.AddWithValue("@src", sourceLang);
        cmd.Parameters.AddWithValue("@tgt", targetLang);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
