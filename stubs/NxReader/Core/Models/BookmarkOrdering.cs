// Stand-in for NxReader.Core.Models.BookmarkOrdering (the maker's reader engine): the reading order
// of bookmarks, by chapter, then place in the chapter (CFI), then creation time.
using System.Text.RegularExpressions;

namespace NxReader.Core.Models;

public static class BookmarkOrdering
{
    public static int Compare(
        int chapterA, string? cfiA, DateTimeOffset createdA,
        int chapterB, string? cfiB, DateTimeOffset createdB)
    {
        var byChapter = chapterA.CompareTo(chapterB);
        if (byChapter != 0) return byChapter;
        var byCfi = CompareCfi(cfiA, cfiB);
        return byCfi != 0 ? byCfi : createdA.CompareTo(createdB);
    }

    /// <summary>
    /// Compares the CFIs' step numbers in turn ("epubcfi(/6/4!/4/2:10)" gives 6, 4, 4, 2, 10),
    /// leaving out [assertions]. A blank CFI stands at the chapter start, and a CFI whose steps
    /// begin another's comes first.
    /// </summary>
    private static int CompareCfi(string? a, string? b)
    {
        var x = Steps(a);
        var y = Steps(b);
        for (var i = 0; i < Math.Min(x.Count, y.Count); i++)
        {
            var c = x[i].Length != y[i].Length
                ? x[i].Length.CompareTo(y[i].Length)
                : string.CompareOrdinal(x[i], y[i]);
            if (c != 0) return c;
        }
        return x.Count.CompareTo(y.Count);
    }

    private static List<string> Steps(string? cfi) => string.IsNullOrEmpty(cfi)
        ? []
        : Regex.Matches(Regex.Replace(cfi, @"\[[^\]]*\]", ""), @"\d+")
            .Select(m => m.Value.TrimStart('0'))
            .ToList();
}
