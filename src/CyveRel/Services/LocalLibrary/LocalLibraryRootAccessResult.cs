/*
 * Reports whether a library root path was accessed, with optional error text and an access handle.
 */
namespace CyveRel.Services.LocalLibrary;

public sealed record LocalLibraryRootAccessResult(
    bool Success,
    string Path,
    string? Error = null,
    LocalLibraryRootAccessHandle? Handle = null);
