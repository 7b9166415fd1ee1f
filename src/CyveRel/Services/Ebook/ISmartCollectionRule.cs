using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook;

/// <summary>
/// One rule behind a smart collection: which library books (and local titles) belong to it.
/// </summary>
public interface ISmartCollectionRule
{
    string Key { get; }
    string DisplayName { get; }
    string DefaultColor { get; }
    bool MatchTitle(string title);
    IReadOnlyList<BookRecord> Match(IReadOnlyList<BookRecord> allBooks);
}
