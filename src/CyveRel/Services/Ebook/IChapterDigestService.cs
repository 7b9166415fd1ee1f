using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook;

/// <summary>
/// AI chapter digests: a saved digest, or a new one generated from the chapter's text.
/// </summary>
public interface IChapterDigestService
{
    Task<ChapterDigest?> GetDigestAsync(string bookId, int chapterIndex, CancellationToken ct = default);
    Task<ChapterDigest?> GenerateDigestAsync(
        string bookId,
        int chapterIndex,
        string chapterText,
        string primaryLanguage,
        string secondaryLanguage,
        string apiKey,
        string? endpoint = null,
        string? model = null,
        CancellationToken ct = default);
}
