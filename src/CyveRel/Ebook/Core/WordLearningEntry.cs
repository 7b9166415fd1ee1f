namespace CyveRel.Ebook.Core;

/// <summary>単語学習記録エントリ。</summary>
public sealed class WordLearningEntry
{
    /// <summary>識別子。</summary>
    public string RefId { get; set; } = "";

    /// <summary>公開識別子。</summary>
    public string? Krid { get; set; }

    /// <summary>本の識別子。</summary>
    public string? Bkid { get; set; }

    /// <summary>学習記録レベル値（null=未学習, 0=taken, -1=ignored, 1-15=学習レベル）。</summary>
    public int? Level { get; set; }

    /// <summary>登録日時。</summary>
    public DateTime Nrt { get; set; } = DateTime.UtcNow;

    /// <summary>初学習日時。</summary>
    public DateTime FirstTs { get; set; } = DateTime.UtcNow;

    /// <summary>更新日時。</summary>
    public DateTime Ts { get; set; } = DateTime.UtcNow;

    /// <summary>内部単語ID。</summary>
    public int Kbiid { get; set; }

    /// <summary>正解回数（元の値）。</summary>
    public int PassTimes { get; set; }

    /// <summary>正解回数（インクリメント分）。</summary>
    public int PassTimesInc { get; set; }

    /// <summary>間違い回数（元の値）。</summary>
    public int FailTimes { get; set; }

    /// <summary>間違い回数（インクリメント分）。</summary>
    public int FailTimesInc { get; set; }

    /// <summary>経過時間ms（元の値）。</summary>
    public long ElapsedMs { get; set; }

    /// <summary>経過時間ms（インクリメント分）。</summary>
    public long ElapsedMsInc { get; set; }

    /// <summary>メモ。</summary>
    public string? Memo { get; set; }
}
