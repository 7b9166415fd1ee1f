using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook;

/// <summary>
/// 書籍取り込みの結果
/// </summary>
public sealed record BookImportResult(bool Success, string Message, BookRecord? Book);

/// <summary>
/// 書籍一括取り込みの結果
/// </summary>
public sealed record BatchImportResult(int Imported, int Skipped, int Failed, IReadOnlyList<string> Errors);

/// <summary>
/// 書庫インデックス本体。
/// </summary>
/// <param name="Books">書籍情報</param>
/// <param name="Positions">読書位置情報</param>
/// <param name="Bookmarks">ブックマーク情報</param>
/// <param name="Collections">コレクション情報</param>
public sealed record LibraryIndexSnapshot(
    IReadOnlyList<BookRecord> Books,
    IReadOnlyList<ReadingPosition> Positions,
    IReadOnlyList<BookmarkEntry> Bookmarks,
    IReadOnlyList<BookCollection>? Collections = null)
{
    /// <summary>
    /// 初期状態の本体データ
    /// </summary>
    public static LibraryIndexSnapshot Empty { get; } = new([], [], [], null);
}

/// <summary>
/// ブックシェルフ上のコレクション
/// </summary>
/// <param name="Id">id</param>
/// <param name="Name">名前</param>
/// <param name="Color">表示色</param>
/// <param name="Kind">種類</param>
/// <param name="SmartRuleKey">スマートルールのキー</param>
/// <param name="CreatedAt">作成日時</param>
/// <param name="BookIds">書籍idの一覧</param>
/// <param name="Source">取り込み元</param>
public sealed record BookCollection(
    string Id,
    string Name,
    string? Color,
    BookCollectionKind Kind,
    string? SmartRuleKey,
    DateTimeOffset CreatedAt,
    IReadOnlyList<string> BookIds,
    string? Source = null);
