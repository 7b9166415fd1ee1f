namespace CyveRel.Services.WebReader.Cleaning;

/// <summary>
/// ArticleContentFilter の出力。
/// CleanedHtml: 確定済みの HTML。
/// UncertainElements: AI 判定が必要な曖昧要素のリスト。
/// </summary>
public sealed record ContentFilterResult(
    string CleanedHtml,
    IReadOnlyList<UncertainElement> UncertainElements);

/// <summary>
/// One ambiguous element passed to AI judgment; Hint may be null.
/// </summary>
public sealed record UncertainElement(
    string ElementHtml,
    string Placeholder,
    string? Hint);
