/*
 * Saves, checks and removes words in the wordbook service, normalizing each word the same way so
 * the three operations agree on keys.
 */
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook.State;
using NxReader.Core.Contracts.Plugins;

namespace CyveRel.Services.ReaderHost;

public sealed class CyveRelWordbookPlugin : IReaderWordbookPlugin
{
    private readonly IWordbookService _wordbook;

    public CyveRelWordbookPlugin(IWordbookService wordbook)
    {
        _wordbook = wordbook;
    }

    public Task SaveWordAsync(string word, string bookId, CancellationToken ct = default)
    {
        return _wordbook.AddAsync(NormalizeWord(word), bookId, ct);
    }

    public Task<bool> IsWordSavedAsync(string word, CancellationToken ct = default)
    {
        return _wordbook.ContainsAsync(NormalizeWord(word), ct);
    }

    public Task RemoveWordAsync(string word, CancellationToken ct = default)
    {
        return _wordbook.RemoveAsync(NormalizeWord(word), ct);
    }

    /// <summary>
    /// Trimming and invariant lowercasing make " Run" and "run" the same entry; only saving records
    /// a book id.
    /// </summary>
    private static string NormalizeWord(string word) => word.Trim().ToLowerInvariant();
}
