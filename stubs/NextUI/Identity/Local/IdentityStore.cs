// Stand-in for the storage under NextUI's identity: the local users in
// `<data folder>/identity/local-users.json`, and the signed-in user's id in the data folder's
// `app.db` (`__kv`, ns `identity`, key `nextui_last_user_id`), where the per-user folders read it.
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace NextUI.Identity.Local;

public sealed class IdentityStore
{
    public const string GuestUserId = "guest";
    private const string IdentityNamespace = "identity";
    private const string LastUserKey = "nextui_last_user_id";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _dataRoot;
    private readonly object _gate = new();

    public IdentityStore(string dataRoot)
    {
        _dataRoot = dataRoot;
    }

    private string UsersPath => Path.Combine(_dataRoot, "identity", "local-users.json");

    private string AppDbPath => Path.Combine(_dataRoot, "app.db");

    /// <summary>
    /// The local users; the guest is always one of them.
    /// </summary>
    public List<LocalUser> LoadUsers()
    {
        lock (_gate)
        {
            var users = File.Exists(UsersPath)
                ? JsonSerializer.Deserialize<List<LocalUser>>(File.ReadAllText(UsersPath), JsonOptions) ?? []
                : [];
            if (!users.Any(user => user.UserId == GuestUserId))
            {
                users.Insert(0, new LocalUser { UserId = GuestUserId, DisplayName = "Guest", IsGuest = true });
            }

            foreach (var user in users)
            {
                user.RemoteBindings = new Dictionary<string, LocalUserRemoteBinding>(user.RemoteBindings, StringComparer.Ordinal);
            }

            return users;
        }
    }

    /// <summary>
    /// Loads the users, applies the change and writes them back, under one lock.
    /// </summary>
    public T Update<T>(Func<List<LocalUser>, T> change)
    {
        lock (_gate)
        {
            var users = LoadUsers();
            var result = change(users);
            Directory.CreateDirectory(Path.GetDirectoryName(UsersPath)!);
            var temp = UsersPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(users, JsonOptions));
            File.Move(temp, UsersPath, overwrite: true);
            return result;
        }
    }

    public string GetCurrentUserId()
    {
        lock (_gate)
        {
            if (!File.Exists(AppDbPath)) return GuestUserId;
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT value FROM __kv WHERE ns = $ns AND key = $key LIMIT 1;";
            command.Parameters.AddWithValue("$ns", IdentityNamespace);
            command.Parameters.AddWithValue("$key", LastUserKey);
            var value = command.ExecuteScalar() as string;
            return string.IsNullOrWhiteSpace(value) ? GuestUserId : value;
        }
    }

    public void SetCurrentUserId(string userId)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_dataRoot);
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO __kv (ns, key, value) VALUES ($ns, $key, $value)
                ON CONFLICT (ns, key) DO UPDATE SET value = excluded.value;
                """;
            command.Parameters.AddWithValue("$ns", IdentityNamespace);
            command.Parameters.AddWithValue("$key", LastUserKey);
            command.Parameters.AddWithValue("$value", userId);
            command.ExecuteNonQuery();
        }
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection($"Data Source={AppDbPath}");
        connection.Open();
        using var create = connection.CreateCommand();
        create.CommandText = "CREATE TABLE IF NOT EXISTS __kv (ns TEXT NOT NULL, key TEXT NOT NULL, value TEXT, PRIMARY KEY (ns, key));";
        create.ExecuteNonQuery();
        return connection;
    }
}
