// Stand-in for NxReader.Core.Models.ReaderDigest, ReaderDigestQa and ReaderDigestGenerateRequest
// (the maker's reader engine): an AI chapter digest and the request that generates one.
namespace NxReader.Core.Models;

public sealed record ReaderDigest(
    string Id,
    string PrimaryLanguage,
    string SecondaryLanguage,
    string SummaryPrimary,
    string SummarySecondary,
    IReadOnlyList<string> KeywordsPrimary,
    IReadOnlyList<string> KeywordsSecondary,
    IReadOnlyList<ReaderDigestQa> QaPrimary,
    IReadOnlyList<ReaderDigestQa> QaSecondary,
    DateTimeOffset CreatedAt);

public sealed record ReaderDigestQa(string Question, string Answer);

public sealed class ReaderDigestGenerateRequest
{
    public string BookId { get; init; } = "";
    public int ChapterIndex { get; init; }
    public string ChapterText { get; init; } = "";
    public string PrimaryLanguage { get; init; } = "";
    public string SecondaryLanguage { get; init; } = "";
    public string ApiKey { get; init; } = "";
    public string? Endpoint { get; init; }
    public string? Model { get; init; }
}
