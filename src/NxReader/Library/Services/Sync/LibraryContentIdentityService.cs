/*
 * Gives library items a content id that stays the same across devices, built from weighted
 * signatures. ResolveBookAsync and ResolveWebArticleAsync turn an item into normalized signatures
 * and pass them to ResolveAsync. ResolveAsync first reuses the id of a known strong signature.
 * Failing that, it reuses the id whose weak signatures weigh at least WeakMatchThreshold together.
 * Otherwise it mints an id hashed from the best signature. The public static helpers hold the
 * normalizing, hashing and JSON rules.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook.FormatAdapters;
using CyveRel.Services.LocalLibrary;
using CyveRel.Services.WebReader;
using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Gives each book, document and web article one content id shared across devices, matched through
/// its content signatures.
/// </summary>
public sealed class LibraryContentIdentityService : ILibraryContentIdentityService
{
    /// <summary>
    /// Weak signatures alone reuse a content id only when their matching weights add up to this.
    /// </summary>
    private const int WeakMatchThreshold = 100;

    private readonly ISyncableDbContextAccessor _dbContexts;

    public LibraryContentIdentityService(ISyncableDbContextAccessor dbContexts)
    {
        _dbContexts = dbContexts;
    }

    public async Task<ResolvedLibraryContentIdentity> ResolveAsync(
        LibraryContentIdentityRequest request,
        CancellationToken cancellationToken = default)
    {
        // Blank values are dropped, and duplicates of one type and value collapse to the heaviest
        // copy. The list is then ordered strong first and heaviest first. That order decides which
        // strong match is tried first and which signature seeds a new id.
        var signatures = request.Signatures
            .Where(s => !string.IsNullOrWhiteSpace(s.Value))
            .GroupBy(s => (s.Type, s.Value))
            .Select(g => g.OrderByDescending(s => s.Weight).First())
            .OrderByDescending(s => s.IsStrong)
            .ThenByDescending(s => s.Weight)
            .ToList();

        var known = Array.Empty<LibraryContentSignatureEntity>() as IReadOnlyList<LibraryContentSignatureEntity>;
        // With no database there are no known rows, so every call mints an id. A seeded id still
        // comes out the same for the same content.
        var db = await _dbContexts.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        if (db != null)
        {
            known = await db.GetStore<LibraryContentSignatureEntity>().QueryAsync().ConfigureAwait(false);
        }

        var byKey = known
            .Where(k => !k.IsDeleted && k.IsActive)
            .ToLookup(k => (k.SignatureType, k.SignatureValue));

        // A strong signature seen before decides; the earliest observed row wins among several.
        foreach (var signature in signatures.Where(s => s.IsStrong))
        {
            // The first strong signature with any known row decides, even if a later one points to
            // a different id. For a book, ExactHash (100) is tried before IdentifierTitleAuthor
            // (90).
            var match = byKey[(signature.Type, signature.Value)].OrderBy(k => k.ObservedAtTicks).FirstOrDefault();
            if (match != null)
                return new ResolvedLibraryContentIdentity(match.ContentId, request.Kind, signatures, false);
        }

        // Each weak signature adds its weight to every content id it is seen under, and the
        // heaviest total wins. For example, EpubIdentifier 70 plus MetadataTriplet 30 on one id
        // gives 100, which reuses the id. SimHash 60 plus MetadataTriplet 30 gives 90, which does
        // not.
        var weakBest = signatures
            .Where(s => !s.IsStrong)
            .SelectMany(s => byKey[(s.Type, s.Value)].Select(k => (k.ContentId, s.Weight)))
            .GroupBy(m => m.ContentId)
            .Select(g => (ContentId: g.Key, Weight: g.Sum(m => m.Weight)))
            .OrderByDescending(m => m.Weight)
            .FirstOrDefault();
        if (weakBest.ContentId != null && weakBest.Weight >= WeakMatchThreshold)
            return new ResolvedLibraryContentIdentity(weakBest.ContentId, request.Kind, signatures, false);

        // A new id derives from the best signature, so two devices holding the same content mint
        // the same id even before they have synced.
        var seed = signatures.FirstOrDefault();
        // The id is the first 32 of the 64 hex digits of the SHA-256 of
        // "content\n{kind}\n{type}\n{value}". The kind is part of that text, so one value under
        // two kinds gives two ids. With no signatures the id is a random Guid, also 32 hex digits,
        // which will not match any other device's id.
        var contentId = seed == null
            ? Guid.NewGuid().ToString("N")
            : Sha256Hex($"content\n{request.Kind}\n{seed.Type}\n{seed.Value}")[..32];
        // The last argument is true only here, for a minted id. Both reuse paths above pass false.
        return new ResolvedLibraryContentIdentity(contentId, request.Kind, signatures, true);
    }

    public Task<ResolvedLibraryContentIdentity> ResolveBookAsync(
        BookRecord book,
        LocalBookInfo? localInfo = null,
        CancellationToken cancellationToken = default)
    {
        var signatures = new List<LibraryContentSignatureInput>();
        // A hash already known from local info is preferred, and the file is read only when
        // neither holds one. Add lower-cases the upper-case hex that TryHashFile returns.
        var exactHash = localInfo?.ContentHash ?? localInfo?.Book.ContentHash ?? TryHashFile(book.FilePath);
        Add(signatures, LibraryContentSignatureTypes.ExactHash, exactHash, 100, true);
        if (localInfo?.Book.SimHash is { } simHash)
            Add(signatures, LibraryContentSignatureTypes.SimHash, simHash.ToString("x16"), 60, false);
        Add(signatures, LibraryContentSignatureTypes.EpubIdentifier, book.Identifier, 70, false);
        // Only a non-blank identifier creates this strong signature, so title and author alone
        // never count as strong.
        if (!string.IsNullOrWhiteSpace(book.Identifier))
            Add(signatures, LibraryContentSignatureTypes.IdentifierTitleAuthor, $"{book.Identifier}|{book.Title}|{book.Author}", 90, true);
        Add(signatures, LibraryContentSignatureTypes.MetadataTriplet, BuildMetadataTriplet(book.Title, book.Author, book.Language), 30, false);
        Add(signatures, LibraryContentSignatureTypes.ProviderFileId, localInfo?.Book.ProviderItemId, 50, false);
        Add(signatures, LibraryContentSignatureTypes.ProviderRelativePath, localInfo?.Book.RelativePath, 20, false);

        return ResolveAsync(
            new LibraryContentIdentityRequest(
                GetBookKind(book.Format),
                book.Title,
                book.Author,
                book.Language,
                book.Format.ToString(),
                "ebook-library",
                CreateBookMetadataJson(book),
                signatures),
            cancellationToken);
    }

    public Task<ResolvedLibraryContentIdentity> ResolveWebArticleAsync(
        WebArticle article,
        CancellationToken cancellationToken = default)
    {
        var signatures = new List<LibraryContentSignatureInput>();
        var canonicalUrl = CanonicalizeUrl(article.Url);
        Add(signatures, LibraryContentSignatureTypes.CanonicalUrl, canonicalUrl, 100, true);
        // Articles whose text differs only in markup, case or whitespace share this strong
        // signature, even at different URLs.
        Add(signatures, LibraryContentSignatureTypes.NormalizedTextHash, ComputeNormalizedTextHash(article.ContentHtml), 90, true);
        // This is an article's only weak signature. One matching row weighs 30, under the
        // threshold of 100, so articles match mainly through the URL or the text hash.
        if (!string.IsNullOrWhiteSpace(canonicalUrl))
            Add(signatures, LibraryContentSignatureTypes.UrlTitleSite, $"{canonicalUrl}|{article.Title}|{article.SiteName}", 30, false);

        return ResolveAsync(
            new LibraryContentIdentityRequest(
                LibraryContentKinds.WebArticle,
                article.Title,
                article.Author,
                article.Language,
                "html",
                article.SiteName,
                CreateWebArticleMetadataJson(article),
                signatures),
            cancellationToken);
    }

    /// <summary>
    /// The text without tags and whitespace, lower-cased, as SHA-256 hex; null when there is none.
    /// </summary>
    public static string? ComputeNormalizedTextHash(string? html)
    {
        // Tags are stripped before entities are decoded, so an encoded "&lt;b&gt;" survives as
        // text. For example, "<p>Hello&nbsp;World</p>" becomes "Hello" and "World" joined by a
        // non-breaking space. \s matches that space, so the hash is of "helloworld". In the same
        // way, "a b" and "ab" hash alike.
        if (string.IsNullOrWhiteSpace(html)) return null;
        var text = Regex.Replace(html, "<[^>]*>", string.Empty);
        text = System.Net.WebUtility.HtmlDecode(text);
        text = Regex.Replace(text, @"\s+", string.Empty).ToLowerInvariant();
        return text.Length == 0 ? null : Sha256Hex(text);
    }

    public static string GetBookKind(DocumentFormat format) => format switch
    {
        DocumentFormat.Epub or DocumentFormat.Mobi or DocumentFormat.Azw or DocumentFormat.Azw3
            or DocumentFormat.Fb2 or DocumentFormat.Cbz or DocumentFormat.Cbr => LibraryContentKinds.Ebook,
        _ => LibraryContentKinds.Document,
    };

    /// <summary>
    /// Trimmed, lower-cased, inner whitespace collapsed to one space; empty for null.
    /// </summary>
    public static string NormalizeSimple(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : Regex.Replace(value.Trim().ToLowerInvariant(), @"\s+", " ");

    /// <summary>
    /// Returns null without a title, so Add skips the signature; author and language may be empty.
    /// For example, (" Dune ", "Frank  Herbert", null) gives "dune|frank herbert|".
    /// </summary>
    public static string? BuildMetadataTriplet(string? title, string? author, string? language)
    {
        var normalizedTitle = NormalizeSimple(title);
        if (normalizedTitle.Length == 0) return null;
        return $"{normalizedTitle}|{NormalizeSimple(author)}|{NormalizeSimple(language)}";
    }

    public static string CreateBookMetadataJson(BookRecord book) =>
        JsonSerializer.Serialize(new
        {
            book.Title,
            book.Author,
            book.Language,
            book.Identifier,
            Format = book.Format.ToString(),
            book.Authors,
            book.Languages,
            book.Publishers,
            book.Subjects,
            ChapterCount = book.Chapters.Count,
        });

    public static string CreateWebArticleMetadataJson(WebArticle article) =>
        JsonSerializer.Serialize(new
        {
            article.Url,
            article.Title,
            article.Author,
            article.SiteName,
            article.Excerpt,
            article.Language,
            article.PublishedTime,
            article.ContentHtml,
        });

    /// <summary>
    /// The row id depends only on content id, type and value, so the same signature row gets the
    /// same id on every device. Unlike a content id, it keeps all 64 hex digits.
    /// </summary>
    public static string BuildSignatureRowId(string contentId, string type, string value) =>
        Sha256Hex($"signature\n{contentId}\n{type}\n{value}");

    private static void Add(List<LibraryContentSignatureInput> signatures, string type, string? value, int weight, bool isStrong)
    {
        // Every signature value passes through NormalizeSimple, so matching ignores case and outer
        // or repeated whitespace.
        var normalized = NormalizeSimple(value);
        if (normalized.Length > 0)
            signatures.Add(new LibraryContentSignatureInput(type, normalized, weight, isStrong));
    }

    /// <summary>
    /// Scheme and host lower-cased, no fragment, no trailing slash; the text as is when not a URL.
    /// </summary>
    private static string? CanonicalizeUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return url.Trim();
        var path = uri.AbsolutePath.TrimEnd('/');
        return $"{uri.Scheme.ToLowerInvariant()}://{uri.Host.ToLowerInvariant()}{(uri.IsDefaultPort ? "" : ":" + uri.Port)}{path}{uri.Query}";
    }

    private static string? TryHashFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
