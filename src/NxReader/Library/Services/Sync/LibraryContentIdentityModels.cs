/*
 * Immutable records carry the input to content identity resolution and its result, each holding a
 * read-only list of signature inputs.
 */
using System.Collections.Generic;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Record equality compares the Signatures list by reference, so two requests with equal signature
/// items still differ unless they share one list.
/// </summary>
public sealed record LibraryContentIdentityRequest(
    string Kind,
    string PrimaryTitle,
    string PrimaryAuthor,
    string PrimaryLanguage,
    string Format,
    string Source,
    string MetadataJson,
    IReadOnlyList<LibraryContentSignatureInput> Signatures);

public sealed record ResolvedLibraryContentIdentity(
    string ContentId,
    string Kind,
    IReadOnlyList<LibraryContentSignatureInput> Signatures,
    bool Created);
