using CyveRel.Services.Ebook;
using Microsoft.AspNetCore.StaticFiles;

namespace CyveRel.Web.Framework;

public static class BookFileEndpoints
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    /// <summary>
    /// Serves "/_book-files/{id}", the file of one of the current user's My Library books, with its
    /// media type (the reader's PDF viewer loads it from there).
    /// </summary>
    public static void MapBookFiles(this WebApplication app) =>
        app.MapGet("/_book-files/{id}", async (string id, IEbookLibraryService library) =>
        {
            var book = await library.GetBookAsync(id);
            if (book is null || !File.Exists(book.FilePath))
                return Results.NotFound();

            if (!ContentTypes.TryGetContentType(book.FilePath, out var contentType))
                contentType = "application/octet-stream";
            return Results.File(Path.GetFullPath(book.FilePath), contentType);
        });
}
