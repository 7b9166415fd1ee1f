// Stands in for the Project Gutenberg site (www.gutenberg.org: the top-scores page, the category and
// reading-list pages, bookshelf pages and EPUB downloads) and for Gutendex's search
// (gutendex.com/books/?search=), from a folder of EPUB files (setting Gutenberg:EpubFolder, e.g.
// --Gutenberg:EpubFolder=/path). Every page is built from the files' own metadata (OPF title,
// creator, language, identifier). Every folder holding EPUB files is a bookshelf, its group the
// first folder under the root; the shelves of the group "Reading Lists" are the reading lists, the
// others the main categories. A book's id is the number in its identifier (".../ebooks/1342") or
// file name, its download count the file's size.
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Stubs.Servers;

public static class GutenbergServer
{
    private const int BookshelfPageSize = 25;
    private const string ReadingListsGroup = "Reading Lists";

    private sealed record Book(int Id, string Title, string? Author, string? Language, string FilePath, long Downloads);

    private sealed record Shelf(int Id, string Group, string Name, IReadOnlyList<Book> Books);

    private sealed record Site(IReadOnlyList<Book> Books, IReadOnlyList<Shelf> Shelves);

    public static void MapGutenberg(this WebApplication app)
    {
        var folder = app.Configuration["Gutenberg:EpubFolder"];
        // The folder is read on every request, so files added later are served too.
        Site Load() => LoadSite(folder);

        app.MapGet("/browse/scores/top", () =>
        {
            var top = string.Concat(Load().Books.OrderByDescending(b => b.Downloads).Take(100).Select(b =>
                $"<li><a href=\"/ebooks/{b.Id}\">{Html(b.Title)}{(b.Author is null ? "" : " by " + Html(b.Author))} ({b.Downloads:N0})</a></li>"));
            // The same list stands under all three periods in this stub, whereas the Gutenberg
            // site ranks each period's downloads separately.
            var body = string.Concat(new[] { "yesterday", "last 7 days", "last 30 days" }.Select(period =>
                $"<h2>Top 100 EBooks {period}</h2><ol>{top}</ol>"));
            return Page("Top 100", body);
        });

        app.MapGet("/ebooks/categories", () =>
        {
            var body = string.Concat(Load().Shelves
                .Where(s => !IsReadingList(s))
                .GroupBy(s => s.Group)
                .Select(g => $"<h2>{Html(g.Key)}</h2><ul>{string.Concat(g.Select(ShelfLink))}</ul>"));
            return Page("Main Categories", body);
        });

        app.MapGet("/ebooks/bookshelf/", () =>
            Page("Reading Lists", $"<ul>{string.Concat(Load().Shelves.Where(IsReadingList).Select(ShelfLink))}</ul>"));

        app.MapGet("/ebooks/bookshelf/{id:int}", (int id, int? start_index) =>
        {
            var shelf = Load().Shelves.FirstOrDefault(s => s.Id == id);
            if (shelf is null)
                return Results.NotFound();

            var start = Math.Max(1, start_index ?? 1);
            var items = string.Concat(shelf.Books.Skip(start - 1).Take(BookshelfPageSize).Select(b =>
                $"<li class=\"booklink\"><a class=\"link\" href=\"/ebooks/{b.Id}\"><span class=\"title\">{Html(b.Title)}</span>"
                + $"<span class=\"subtitle\">{Html(b.Author ?? "")}</span><span class=\"extra\">{b.Downloads:N0} downloads</span></a></li>"));
            var next = start - 1 + BookshelfPageSize < shelf.Books.Count
                ? $"<a title=\"Go to the next page of results.\" href=\"/ebooks/bookshelf/{id}?start_index={start + BookshelfPageSize}\">Next</a>"
                : "";
            return Page(shelf.Name, $"<h1>{Html(shelf.Name)}</h1><ul>{items}</ul>{next}");
        });

        // The download addresses the catalogue tries: /cache/epub/{id}/pg{id}[-images[-3]].epub and
        // /ebooks/{id}.epub3.images, .epub.images, .epub.noimages.
        app.MapMethods("/cache/epub/{id:int}/{file}", ["GET", "HEAD"], (int id, string file) =>
            file is var f && (f == $"pg{id}-images-3.epub" || f == $"pg{id}-images.epub" || f == $"pg{id}.epub")
                ? Download(Load(), id)
                : Results.NotFound());

        // Every variant name, here and under /cache/epub, gives the book's one file in this stub,
        // whereas Gutenberg serves distinct EPUB3, with-images and no-images builds.
        app.MapMethods("/ebooks/{file}", ["GET", "HEAD"], (string file) =>
        {
            var match = Regex.Match(file, @"^(?<id>\d+)\.(epub3\.images|epub\.images|epub\.noimages)$");
            return match.Success ? Download(Load(), int.Parse(match.Groups["id"].Value)) : Results.NotFound();
        });

        app.MapGet("/books/", (string? search) =>
        {
            var words = (search ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var results = Load().Books
                .Where(b => words.All(w => b.Title.Contains(w, StringComparison.OrdinalIgnoreCase)
                    || (b.Author?.Contains(w, StringComparison.OrdinalIgnoreCase) ?? false)))
                .OrderByDescending(b => b.Downloads)
                .Select(b => new
                {
                    id = b.Id,
                    title = b.Title,
                    authors = b.Author is null ? [] : new[] { new { name = b.Author } },
                    languages = b.Language is null ? [] : new[] { b.Language },
                    formats = new Dictionary<string, string>
                    {
                        ["application/epub+zip"] = $"https://www.gutenberg.org/ebooks/{b.Id}.epub3.images"
                    },
                    download_count = b.Downloads
                })
                .ToList();
            // All matches come back in one response with next set to null, unlike Gutendex, which
            // pages results 32 at a time and links the next page.
            return Results.Json(new { count = results.Count, next = (string?)null, previous = (string?)null, results });
        });
    }

    private static bool IsReadingList(Shelf shelf) => string.Equals(shelf.Group, ReadingListsGroup, StringComparison.OrdinalIgnoreCase);

    private static string ShelfLink(Shelf shelf) =>
        $"<li><a href=\"/ebooks/bookshelf/{shelf.Id}\">{Html(shelf.Name)}</a> ({shelf.Books.Count})</li>";

    private static IResult Download(Site site, int id) =>
        site.Books.FirstOrDefault(b => b.Id == id) is { } book
            ? Results.File(book.FilePath, "application/epub+zip", Path.GetFileName(book.FilePath))
            : Results.NotFound();

    private static IResult Page(string title, string body) =>
        Results.Content($"<!DOCTYPE html><html><head><title>{Html(title)}</title></head><body>{body}</body></html>", "text/html", Encoding.UTF8);

    private static string Html(string text) => WebUtility.HtmlEncode(text);

    private static Site LoadSite(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return new Site([], []);

        var books = new List<Book>();
        var byFolder = new SortedDictionary<string, List<Book>>(StringComparer.Ordinal);
        foreach (var path in Directory.EnumerateFiles(folder, "*.epub", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var book = ReadBook(path);
            if (book is null)
                continue;

            // A book in several folders is one book; it is downloaded from its first file.
            var known = books.FirstOrDefault(b => b.Id == book.Id);
            if (known is null)
                books.Add(book);

            var relative = Path.GetRelativePath(folder, Path.GetDirectoryName(path)!);
            if (relative != ".")
            {
                if (!byFolder.TryGetValue(relative, out var list))
                    byFolder[relative] = list = [];
                list.Add(known ?? book);
            }
        }

        var shelves = byFolder.Select((pair, index) =>
        {
            var segments = pair.Key.Split(Path.DirectorySeparatorChar);
            return new Shelf(index + 1, segments[0], segments[^1], pair.Value.DistinctBy(b => b.Id).ToList());
        }).ToList();
        return new Site(books, shelves);
    }

    /// <summary>
    /// Reads title, creator, language and identifier from the EPUB's package document; a file
    /// that is not a readable EPUB is left out.
    /// </summary>
    private static Book? ReadBook(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var container = XDocument.Load(zip.GetEntry("META-INF/container.xml")!.Open());
            var opfPath = container.Descendants().First(e => e.Name.LocalName == "rootfile").Attribute("full-path")!.Value;
            var opf = XDocument.Load(zip.GetEntry(opfPath)!.Open());
            string? Dc(string name) => opf.Descendants().FirstOrDefault(e => e.Name.LocalName == name
                && e.Name.NamespaceName == "http://purl.org/dc/elements/1.1/")?.Value.Trim();

            var title = Dc("title");
            if (string.IsNullOrWhiteSpace(title))
                return null;

            var idMatch = Regex.Match(Dc("identifier") ?? "", @"(?:/ebooks/|^)(?<id>\d+)$");
            if (!idMatch.Success)
                idMatch = Regex.Match(Path.GetFileNameWithoutExtension(path), @"(?<id>\d+)");
            var id = idMatch.Success ? int.Parse(idMatch.Groups["id"].Value) : StableId(Path.GetFileName(path));
            return new Book(id, title, Dc("creator"), Dc("language"), path, new FileInfo(path).Length);
        }
        catch
        {
            return null;
        }
    }

    private static int StableId(string name) =>
        10000 + (int)(name.Aggregate(17u, (hash, c) => hash * 31 + c) % 90000);
}
