/*
 * Flags a book as bundled from its title alone: a match on either keyword pattern returns
 * IsBundled with the title quoted in the reason, but no sub-book ranges. Blank or non-matching
 * titles return not bundled, and the EPUB path is never read.
 */
using System.Text.RegularExpressions;

namespace CyveRel.Services.Ebook.BundleSplit;

public sealed partial class TitlePatternBundleDetector : IBundleDetector
{
    [GeneratedRegex(@"套装|全集|合集|全\d+册|套装共\d+册|精装\d+册")]
    private static partial Regex ChineseBundlePattern();

    /// <summary>
    /// Matches anywhere in the title, ignoring case, so a word such as Collection inside a longer
    /// title is enough.
    /// </summary>
    [GeneratedRegex(@"Complete\s+Works|Collection|Boxed\s+Set|Box\s+Set|Omnibus|Anthology",
        RegexOptions.IgnoreCase)]
    private static partial Regex EnglishBundlePattern();

    public string Name => "TitlePattern";

    public Task<BundleDetectionResult> DetectAsync(
        CyveRel.Ebook.Core.ParsedEpubBook parsedBook,
        string epubFilePath,
        CancellationToken cancellationToken = default)
    {
        var title = parsedBook.Title;
        if (string.IsNullOrWhiteSpace(title))
            return Task.FromResult(new BundleDetectionResult(false));

        if (ChineseBundlePattern().IsMatch(title))
            return Task.FromResult(new BundleDetectionResult(
                IsBundled: true,
                Reason: $"Title contains bundle keyword: \"{title}\""));

        if (EnglishBundlePattern().IsMatch(title))
            return Task.FromResult(new BundleDetectionResult(
                IsBundled: true,
                Reason: $"Title contains bundle keyword: \"{title}\""));

        return Task.FromResult(new BundleDetectionResult(false));
    }
}
