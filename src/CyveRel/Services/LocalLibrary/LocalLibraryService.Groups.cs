/*
 * Lists browse groups (distinct values of one book dimension with their book counts) for a single
 * page, optionally narrowed by book format and a search term. It runs a union query built from the
 * dimension's select and group columns and the root condition. Language groups are merged,
 * filtered and paged in memory after reading every row. All other dimensions are aggregated,
 * filtered, sorted and paged in SQL. In both paths, groups are ordered by descending book count
 * and then by name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.LocalLibrary
{
    public sealed partial class LocalLibraryService : ILocalLibraryService
    {
        public async Task<IReadOnlyList<BrowseGroup>> ListGroupsAsync(
            BrowseDimension dimension,
            string? search,
            IReadOnlyList<LocalBookFormat>? formats,
            int limit,
            int offset,
            CancellationToken cancellationToken = default)
        {
            // Initialisation is awaited before a connection is opened, so the query never runs
            // against a library that is not set up yet.
            await InitializeAsync(cancellationToken);

            await using var dbConn = Open();
            await dbConn.OpenAsync(cancellationToken);
            var cmd = dbConn.CreateCommand();

            var (selClause, grpClause) = GetBrowseColumns(dimension);
            // The root condition is given the same command that later runs the query.
            var rootCondition = await GetRootIdConditionAsync(dbConn, cmd, cancellationToken);

            var formatFilter = "";
            if (formats != null && formats.Count > 0)
            {
                // Format enum members are written into the SQL as their integer values, so formats
                // cast to 2 and 5 give "AND b.format IN (2,5)".
                var typed = formats.Select(f => ((int)f).ToString());
                var list = string.Join(",", typed);
                formatFilter = $@"AND b.format IN ({list})";
            }

            var searchFilter = "";
            if (!string.IsNullOrWhiteSpace(search))
            {
                searchFilter = @"AND name LIKE '%'||$search||'%'";
                cmd.Parameters.AddWithValue("$search", search.Trim());
            }

            if (dimension == BrowseDimension.Language)
            {
                cmd.CommandText = BuildBrowseUnionSql(selClause, grpClause, rootCondition, formatFilter);

                var rows = new List<BrowseGroup>();
                await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                {
                    while (await reader.ReadAsync(cancellationToken))
                        rows.Add(new BrowseGroup(reader.GetString(0), reader.GetInt32(1)));
                }

                // Normal C# language grouping, sorting, filtering, and paging
                var result = rows
                    .GroupBy(g => LanguageDisplayHelper.GetGroupKey(g.Value) ?? g.Value, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new BrowseGroup(g.Key, g.Sum(x => x.BookCount)))
                    .Where(g => !string.IsNullOrWhiteSpace(g.Value))
                    .OrderByDescending(g => g.BookCount)
                    .ThenBy(g => g.Value)
                    .ToList();

                // The search runs after grouping and before paging, so the offset counts only
                // matching groups. A group also matches when its display name contains the term.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    var needle = search.Trim();
                    result = result
                        .Where(g =>
                            g.Value.Contains(needle, StringComparison.OrdinalIgnoreCase)
                            || LanguageDisplayHelper.ToDisplayName(g.Value).Contains(needle, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }

                return result
                    .Skip(offset)
                    .Take(limit)
                    .ToList();
            }
            else
            {
                // The outer query adds up counts for a name that appears in more than one part of
                // the union. It also drops null and empty names.
                cmd.CommandText = $@"SELECT name, SUM(book_count) AS book_count FROM (
    {BuildBrowseUnionSql(selClause, grpClause, rootCondition, formatFilter)}
) grouped
WHERE name IS NOT NULL AND name != ''
{searchFilter}
GROUP BY name
ORDER BY book_count DESC, name ASC
LIMIT $limit OFFSET $offset";
            }

            // The limit is raised to at least 1 and the offset to at least 0, so a limit of 0
            // still returns one row.
            cmd.Parameters.AddWithValue("$limit", Math.Max(limit, 1));
            cmd.Parameters.AddWithValue("$offset", Math.Max(offset, 0));

            var result2 = new List<BrowseGroup>();
            await using var reader2 = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader2.ReadAsync(cancellationToken))
            {
                result2.Add(new BrowseGroup(reader2.GetString(0), reader2.GetInt32(1)));
            }
            return result2;
        }
    }
}
