// Stand-in for the sync data server: keeps each user's rows (the `sub` of the bearer token, an
// unsigned JWT is enough) per namespace and table, with versions, tombstones and a cursor. A push
// stores every row it brings (last writer wins per row) under the next sequence number; a pull
// returns the rows stored after the caller's cursor. In memory, for the life of the process.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Servers;

public static class SyncDataServer
{
    private sealed record Row(string Table, string Id, long Version, DateTimeOffset? DeletedAt, JsonObject Fields);

    private sealed record ChangeSet(List<Row> Changes, long Cursor);

    private sealed class Space
    {
        public long Sequence;
        public readonly Dictionary<(string Table, string Id), (long Seq, Row Row)> Rows = new();
    }

    public static void MapSyncData(this WebApplication app)
    {
        var spaces = new Dictionary<(string User, string Namespace), Space>();

        Space? GetSpace(HttpRequest request, string ns)
        {
            var user = ReadSubject(request.Headers.Authorization.ToString());
            if (user is null) return null;
            lock (spaces)
            {
                if (!spaces.TryGetValue((user, ns), out var space))
                    spaces[(user, ns)] = space = new Space();
                return space;
            }
        }

        app.MapPost("/sync/{ns}/push", async (string ns, HttpRequest request) =>
        {
            var space = GetSpace(request, ns);
            if (space is null) return Results.Unauthorized();
            var body = await request.ReadFromJsonAsync<ChangeSet>(JsonSerializerOptions.Web);
            lock (space)
            {
                foreach (var row in body?.Changes ?? [])
                {
                    var seq = ++space.Sequence;
                    space.Rows[(row.Table, row.Id)] = (seq, row with { Version = seq });
                }
                return Results.Ok(new { accepted = body?.Changes.Count ?? 0, cursor = space.Sequence });
            }
        });

        app.MapGet("/sync/{ns}/pull", (string ns, long? since, HttpRequest request) =>
        {
            var space = GetSpace(request, ns);
            if (space is null) return Results.Unauthorized();
            lock (space)
            {
                var changes = space.Rows.Values
                    .Where(r => r.Seq > (since ?? 0))
                    .OrderBy(r => r.Seq)
                    .Select(r => r.Row)
                    .ToList();
                return Results.Json(new ChangeSet(changes, space.Sequence), JsonSerializerOptions.Web);
            }
        });
    }

    /// <summary>
    /// The `sub` claim of "Bearer header.payload.signature"; the signature is not checked.
    /// </summary>
    private static string? ReadSubject(string authorization)
    {
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var parts = authorization["Bearer ".Length..].Trim().Split('.');
        if (parts.Length < 2) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var json = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            var sub = json?["sub"]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(sub) ? null : sub;
        }
        catch (FormatException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
