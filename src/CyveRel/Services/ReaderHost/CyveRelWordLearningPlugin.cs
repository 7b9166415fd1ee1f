/*
 * Records word-learning progress for the reader. It normalizes the reference id, has the word
 * learning service mark a word or apply a pass or fail, and returns the resulting level as a Krank
 * key with the normalized id.
 */
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook.SpacedRepetition;
using CyveRel.Services.Ebook.State;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;

namespace CyveRel.Services.ReaderHost;

public sealed class CyveRelWordLearningPlugin : IReaderWordLearningPlugin
{
    private readonly IWordLearningService _wordLearning;

    public CyveRelWordLearningPlugin(IWordLearningService wordLearning)
    {
        _wordLearning = wordLearning;
    }

    public async Task<ReaderWordProgressResult> MarkAsync(string refId, string? krankKey, string? bookId, CancellationToken ct = default)
    {
        var normalizedRefId = NormalizeRefId(refId);
        // The incoming Krank key is turned into a level before marking. The key in the reply comes
        // from the level the service returns, not from the key passed in.
        var level = Krank.GetLevel(krankKey);
        var wordLearning = await _wordLearning.MarkAsync(normalizedRefId, level, bookId, 1, ct);
        return new ReaderWordProgressResult
        {
            Krank = Krank.GetKey(wordLearning.Level),
            ReferenceId = normalizedRefId
        };
    }

    public async Task<ReaderWordProgressResult> AnswerAsync(string refId, string answer, string? krankKey, string? bookId, CancellationToken ct = default)
    {
        var normalizedRefId = NormalizeRefId(refId);
        // Only "passed", in any letter case, counts as a pass, and any other answer is a fail.
        // Example: PASSED gives pass 1, fail 0; skip gives pass 0, fail 1.
        var srAction = string.Equals(answer, "passed", StringComparison.OrdinalIgnoreCase)
            ? SrAction.Pass
            : SrAction.Fail;
        var pass = srAction == SrAction.Pass ? 1 : 0;
        var fail = srAction == SrAction.Fail ? 1 : 0;
        var wordLearning = await _wordLearning.ApplyActionAsync(normalizedRefId, srAction, pass, fail, bookId, 1, ct);
        return new ReaderWordProgressResult
        {
            Krank = Krank.GetKey(wordLearning.Level),
            ReferenceId = normalizedRefId
        };
    }

    /// <summary>
    /// Trimming and invariant lowercasing make " Apple" and "apple" the same reference id.
    /// </summary>
    private static string NormalizeRefId(string refId) => refId.Trim().ToLowerInvariant();
}
