/*
 * Reads the managed-table manifest JSON embedded in this assembly and returns it as one string.
 */
namespace NxReader.Library.Services.Sync;

public static class LibrarySyncManagedTableManifest
{
    public const string EmbeddedResourceName = "NxReader.Library.Sync.nxreader_library.managed-tables.json";

    public static string LoadEmbeddedJson()
    {
        var assembly = typeof(LibrarySyncManagedTableManifest).Assembly;
        // The lookup uses the exact, case-sensitive resource name. A missing resource throws an
        // exception naming both the resource and the assembly, so callers never receive null.
        using var stream = assembly.GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded managed-table manifest '{EmbeddedResourceName}' was not found in {assembly.GetName().Name}.");

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
