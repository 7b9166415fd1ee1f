namespace CyveRel.Ebook.Core;

/// <summary>単語帳の単語エントリ。</summary>
public sealed class WordbookEntry
{
    /// <summary>語。</summary>
    public string Word { get; set; } = "";

    /// <summary>本のID。</summary>
    public string? BookId { get; set; }

    /// <summary>登録日時。</summary>
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;
}
