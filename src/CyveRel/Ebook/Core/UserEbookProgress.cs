/*
 * Immutable records of one chapter's digest, holding a summary, keywords and question-answer pairs
 * for each of two languages.
 */
using System;
using System.Collections.Generic;
namespace CyveRel.Ebook.Core;
/// <summary>
/// Primary and Secondary fields pair up by suffix, but nothing here makes the paired lists the same
/// length.
/// </summary>
public sealed record ChapterDigest( string Id, string BookId, int ChapterIndex, string PrimaryLanguage, string SecondaryLanguage, string SummaryPrimary, string SummarySecondary, System.Collections.Generic.IReadOnlyList<string> KeywordsPrimary, System.Collections.Generic.IReadOnlyList<string> KeywordsSecondary, System.Collections.Generic.IReadOnlyList<ChapterDigestQA> QaPrimary, System.Collections.Generic.IReadOnlyList<ChapterDigestQA> QaSecondary, System.DateTimeOffset CreatedAt );
/// <summary>
/// One question and its answer, shared by both QA lists.
/// </summary>
public sealed record ChapterDigestQA( string Question, string Answer );
