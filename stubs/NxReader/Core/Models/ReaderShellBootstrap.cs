// Stand-in for NxReader.Core.Models.ReaderShellBootstrap, ReaderScrollMode and ReaderRouteInfo
// (the maker's reader engine): the reader's start state, its scroll mode and a parsed reader route.
namespace NxReader.Core.Models;

public sealed record ReaderShellBootstrap(
    string ContentType,
    string ContentId,
    string ReaderBookId,
    int ChapterIndex,
    ReaderContent Content,
    BookInfo? Book,
    string SourceLanguage,
    string EasyReadTargetLanguage,
    int EasyReadMode,
    ReaderScrollMode InitialScrollMode,
    IReadOnlyList<string> TargetLanguages);

public enum ReaderScrollMode
{
    Paginated,
    Continuous
}

public sealed record ReaderRouteInfo(string ContentType, string ContentId, int? ChapterIndex);
