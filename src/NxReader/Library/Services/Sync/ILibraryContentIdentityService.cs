/*
 * Declares resolution of a library content identity from a general request, from a book record
 * with optional local-library info, or from a web article. All three return the same resolved
 * identity type.
 */
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CyveRel.Ebook.Core;
using CyveRel.Services.LocalLibrary;
using CyveRel.Services.WebReader;

namespace NxReader.Library.Services.Sync;

public interface ILibraryContentIdentityService
{
    Task<ResolvedLibraryContentIdentity> ResolveAsync(
        LibraryContentIdentityRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// localInfo is optional and defaults to null.
    /// </summary>
    Task<ResolvedLibraryContentIdentity> ResolveBookAsync(
        BookRecord book,
        LocalBookInfo? localInfo = null,
        CancellationToken cancellationToken = default);

    Task<ResolvedLibraryContentIdentity> ResolveWebArticleAsync(
        WebArticle article,
        CancellationToken cancellationToken = default);
}
