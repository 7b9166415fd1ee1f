/*
 * Holds the sync namespace, which is trimmed on set and falls back to "nxreader_library" when the
 * value is null or blank.
 */
using System;

namespace NxReader.Library.Services.Sync;

public sealed class LibrarySyncRuntimeOptions
{
    private string _namespace = "nxreader_library";

    public string Namespace
    {
        get => _namespace;
        set => _namespace = string.IsNullOrWhiteSpace(value) ? "nxreader_library" : value.Trim();
    }
}
