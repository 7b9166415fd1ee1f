/*
 * Flags books as bundles by title. A title matches when the Chinese pattern or the
 * case-insensitive English pattern finds a hit anywhere in it. Match runs that test over a book
 * list and keeps the original order.
 */
using CyveRel.Ebook.Core;
using System.Text.RegularExpressions;

namespace CyveRel.Services.Ebook;

/// <summary>
/// 套装书智能规则：识别标题含「套装」「全集」「合集」「全X册」「Box Set」「Complete Works」等关键词的书籍。
/// </summary>
public sealed partial class BundleBooksSmartRule : ISmartCollectionRule
{
    public string Key => "bundles";
    public string DisplayName => "套装书";
    public string DefaultColor => "#FF9800";

    public bool MatchTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return false;

        return ChineseBundlePattern().IsMatch(title) ||
               EnglishBundlePattern().IsMatch(title);
    }

    public IReadOnlyList<BookRecord> Match(IReadOnlyList<BookRecord> allBooks) =>
        allBooks.Where(b => MatchTitle(b.Title)).ToList();

    /// <summary>
    /// No options are set here, so matching is exact. The numbered forms need a digit run, as in
    /// 全12册.
    /// </summary>
    [GeneratedRegex(@"套装|全集|合集|全\d+册|套装共\d+册|精装\d+册")]
    private static partial Regex ChineseBundlePattern();

    [GeneratedRegex(@"Complete\s+Works|Collection|Boxed\s+Set|Box\s+Set|Omnibus|Anthology", RegexOptions.IgnoreCase)]
    private static partial Regex EnglishBundlePattern();
}
