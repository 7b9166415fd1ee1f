/*
 * Immutable bookmark record that places a note by book, chapter index and Cfi.
 */
namespace CyveRel.Ebook.Core;
public sealed record BookmarkEntry( string Id, string BookId, int ChapterIndex, string Cfi, string Note, System.DateTimeOffset CreatedAt );
