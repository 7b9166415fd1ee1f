/*
 * Immutable resolver results: a source's identity and location, and one file's binding.
 */
namespace NxReader.Library.Services.Sync;

public sealed record ResolvedLibrarySourceLocation(
    string Provider,
    string StableSourceKey,
    string DisplayName,
    string LocationJson);

/// <summary>
/// ProviderItemId is null when no root path was available.
/// </summary>
public sealed record ResolvedContentBindingLocation(
    string Provider,
    string RelativePath,
    string? ProviderItemId = null);
