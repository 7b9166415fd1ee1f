/*
 * Collects the file paths recorded for a book, first its own path and then each copy's path in
 * order. Blank paths and case-insensitive duplicates are skipped. It returns the first path that
 * the caller's existence check accepts.
 */
using System;
using System.Collections.Generic;

namespace CyveRel.Services.LocalLibrary
{
    internal static class LocalReadableBookResolver
    {
        public static IReadOnlyList<string> GetCandidatePaths(LocalBookInfo info)
        {
            ArgumentNullException.ThrowIfNull(info);

            var paths = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Add(info.Book.FilePath);

            foreach (var copy in info.Copies)
            {
                Add(copy.FilePath);
            }

            return paths;

            void Add(string? path)
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                // HashSet.Add returns false for a path already seen, so the first spelling and
                // position of a path are kept.
                if (seen.Add(path))
                {
                    paths.Add(path);
                }
            }
        }

        public static string? SelectExistingPath(LocalBookInfo info, Func<string, bool> fileExists)
        {
            ArgumentNullException.ThrowIfNull(fileExists);

            foreach (var path in GetCandidatePaths(info))
            {
                if (fileExists(path))
                {
                    return path;
                }
            }

            // Null means no candidate passed the check, including when the book has no usable
            // path.
            return null;
        }
    }
}
