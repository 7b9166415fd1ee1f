/*
 * Converts between an integer word-learning level and a string status key, in both directions.
 * GetKey groups level ranges into one key, and GetLevel maps each key back to one representative
 * level, so a round trip keeps the key but not always the exact level.
 */
namespace CyveRel.Ebook.Core;

/// <summary>単語学習レベルの定義と変換。</summary>
public static class Krank
{
    /// <summary>学習済みレベル下限。</summary>
    public const int MinStudiedLevel = 1;

    /// <summary>学習済みレベル上限。</summary>
    public const int MaxStudiedLevel = 15;

    /// <summary>「完了」に該当するレベル値。</summary>
    public const int DoneLevel = 10;

    /// <summary>taken（出た）に該当するレベル値。</summary>
    public const int TakenLevel = 0;

    /// <summary>ignored（無視）に該当するレベル値。</summary>
    public const int IgnoredLevel = -1;

    // ── 文字コード ──

    /// <summary>未学習を表す文字コード。</summary>
    public const string KeyUnlearned = "unlearned";

    /// <summary>出現済みを表す文字コード。</summary>
    public const string KeyTaken = "taken";

    /// <summary>無視を表す文字コード。</summary>
    public const string KeyIgnored = "ignored";

    /// <summary>学習中を表す文字コード。</summary>
    public const string KeyWorking = "working";

    /// <summary>もう少しを表す文字コード。</summary>
    public const string KeyAlmost = "almost";

    /// <summary>完了を表す文字コード。</summary>
    public const string KeyDone = "done";

    /// <summary>達成を表す文字コード。</summary>
    public const string KeyMastered = "mastered";

    /// <summary>レベル値を学習レベルの文字コードに変換する。</summary>
    /// <param name="level">レベル値（null=未学習, 0=出現済み, -1=無視, 1-15=学習レベル）。</param>
    /// <returns>文字コード。</returns>
    public static string GetKey(int? level)
    {
        // Cases are tried in order, so null and the two exact special values are handled before
        // the ranges; for example, 9 gives "almost" and 15 gives "mastered". Any value outside -1
        // to 15, such as 16 or -2, falls to the default and reads as unlearned.
        return level switch
        {
            null => KeyUnlearned,
            IgnoredLevel => KeyIgnored,
            TakenLevel => KeyTaken,
            >= 1 and <= 7 => KeyWorking,
            >= 8 and <= 9 => KeyAlmost,
            >= 10 and <= 14 => KeyDone,
            MaxStudiedLevel => KeyMastered,
            _ => KeyUnlearned,
        };
    }

    /// <summary>学習レベルの文字コードを対応するレベル値に変換する。</summary>
    /// <param name="key">文字コード。</param>
    /// <returns>対応するレベル値。不明な場合はnull。</returns>
    public static int? GetLevel(string key)
    {
        // The match is exact and case-sensitive, and unknown keys return null, the same as
        // "unlearned". Range keys give their lowest level, so level 5 becomes "working" in GetKey
        // and then 1 here.
        return key switch
        {
            KeyUnlearned => null,
            KeyTaken => TakenLevel,
            KeyIgnored => IgnoredLevel,
            KeyWorking => 1,
            KeyAlmost => 8,
            KeyDone => DoneLevel,
            KeyMastered => MaxStudiedLevel,
            _ => null,
        };
    }
}
