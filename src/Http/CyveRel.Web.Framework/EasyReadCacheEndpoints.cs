using CyveRel.Services;
using Microsoft.AspNetCore.StaticFiles;

namespace CyveRel.Web.Framework;

public static class EasyReadCacheEndpoints
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    /// <summary>
    /// Serves "/_easyread-cache/..." (the base URL of an EPUB chapter the reader shows) from the
    /// current user's easyread-cache folder, where the reader unzips EPUBs, so chapter images,
    /// styles and fonts load.
    /// </summary>
    public static void MapEasyReadCache(this WebApplication app) =>
        app.MapGet("/_easyread-cache/{**path}", (string? path) =>
        {
            var root = Path.GetFullPath(AppDataPaths.CombineUser("easyread-cache"));
            var file = Path.GetFullPath(Path.Combine(root, path ?? ""));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
                return Results.NotFound();

            if (!ContentTypes.TryGetContentType(file, out var contentType))
                contentType = "application/octet-stream";
            return Results.File(file, contentType);
        });
}
