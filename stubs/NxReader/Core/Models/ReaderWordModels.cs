// Stand-in for NxReader.Core.Models.AnnotationWordResult, ReaderDictionaryLookupRequest,
// ReaderDictionaryLookupResult and ReaderWordProgressResult (the maker's reader engine): what the
// reader's dictionary, annotation and word-learning plugins take and give back.
namespace NxReader.Core.Models;

public sealed class AnnotationWordResult
{
    public string Hw { get; set; } = "";
    public string? Phonetic { get; set; }
    public string? Def { get; set; }
    public string? FirstDef { get; set; }
    public string? KrankKey { get; set; }
    public int? Level { get; set; }
    public string? RefId { get; set; }
    public bool IsPropNoun { get; set; }
    public int FreqRank { get; set; }
}

public sealed class ReaderDictionaryLookupRequest
{
    public string Word { get; init; } = "";
    public string? SourceLanguage { get; init; }
    public string? TargetLanguage { get; init; }
    public string? WordLanguage { get; init; }
}

public sealed class ReaderDictionaryLookupResult
{
    public string Headword { get; init; } = "";
    public string? Phonetic { get; init; }
    public string? Definition { get; init; }
    public string? FirstDefinition { get; init; }
    public string? KrankKey { get; init; }
    public int? Level { get; init; }
    public string? ReferenceId { get; init; }
    public bool IsProperNoun { get; init; }
    public int FrequencyRank { get; init; }
}

public sealed class ReaderWordProgressResult
{
    public string Krank { get; init; } = "";
    public string ReferenceId { get; init; } = "";
}
