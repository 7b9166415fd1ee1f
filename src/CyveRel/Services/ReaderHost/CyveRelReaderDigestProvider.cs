/*
 * Serves chapter digests to the reader by asking the chapter digest service to load or generate
 * one, then converting the service's ChapterDigest into the reader's ReaderDigest. Both paths
 * share ToReaderDigest, so a null from the service reaches the caller as null.
 */
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook;
using NxReader.Core.Contracts;
using NxReader.Core.Models;

namespace CyveRel.Services.ReaderHost;

public sealed class CyveRelReaderDigestProvider : IReaderDigestProvider
{
    private readonly IChapterDigestService _inner;

    public CyveRelReaderDigestProvider(IChapterDigestService inner)
    {
        _inner = inner;
    }

    public async Task<ReaderDigest?> GetAsync(string bookId, int chapterIndex, CancellationToken ct = default)
    {
        var digest = await _inner.GetDigestAsync(bookId, chapterIndex, ct);
        return ToReaderDigest(digest);
    }

    public async Task<ReaderDigest?> GenerateAsync(ReaderDigestGenerateRequest request, CancellationToken ct = default)
    {
        // Every request field, including the AI key, endpoint and model, is passed straight
        // through; this method adds no defaults.
        var digest = await _inner.GenerateDigestAsync(
            request.BookId,
            request.ChapterIndex,
            request.ChapterText,
            request.PrimaryLanguage,
            request.SecondaryLanguage,
            request.ApiKey,
            request.Endpoint,
            request.Model,
            ct);
        return ToReaderDigest(digest);
    }

    private static ReaderDigest? ToReaderDigest(ChapterDigest? digest)
    {
        if (digest is null)
        {
            return null;
        }

        // Question-answer pairs are projected into new lists of ReaderDigestQa, so the reader
        // holds its own lists rather than the digest's; the other fields are copied as they are.
        return new ReaderDigest(
            digest.Id,
            digest.PrimaryLanguage,
            digest.SecondaryLanguage,
            digest.SummaryPrimary,
            digest.SummarySecondary,
            digest.KeywordsPrimary,
            digest.KeywordsSecondary,
            digest.QaPrimary.Select(qa => new ReaderDigestQa(qa.Question, qa.Answer)).ToList(),
            digest.QaSecondary.Select(qa => new ReaderDigestQa(qa.Question, qa.Answer)).ToList(),
            digest.CreatedAt);
    }
}
