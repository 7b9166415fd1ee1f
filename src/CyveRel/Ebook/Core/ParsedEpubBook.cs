/*
 * Immutable record of one parsed EPUB file's metadata and chapters; record equality compares the
 * list properties by reference, not by content.
 */
using System.Collections.Generic;
namespace CyveRel.Ebook.Core;
/// <summary>
/// Author and Language return the first list entry, or null when that list is empty; a null list
/// throws instead.
/// </summary>
public sealed record ParsedEpubBook ( string FilePath, string Title, System.Collections.Generic.IReadOnlyList<string> Authors, System.Collections.Generic.IReadOnlyList<string> Languages, string Identifier, string CoverHref, System.Collections.Generic.IReadOnlyList<string> Publishers, System.Collections.Generic.IReadOnlyList<string> Subjects, System.Collections.Generic.IReadOnlyList<BookChapter> Chapters ) { public string Author => Authors.Count > 0 ? Authors[0] : null; public string Language => Languages.Count > 0 ? Languages[0] : null; }
