/*
 * Works out where the app keeps its data on disk: a shared root chosen once per process, and a
 * per-user folder under it at users/<id>. The root comes from the environment override, else from
 * a Library folder in the user profile that already holds a known layout, else a CyveRel folder
 * under local application data. Each read of CurrentUserId or UserDataRoot first looks up the last
 * user recorded in app.db, so a stored user takes the place of one given to SetCurrentUser. Both
 * roots are cached in static fields, and a user change clears only the per-user cache.
 */
using Microsoft.Data.Sqlite;

namespace CyveRel.Services;

public static class AppDataPaths
{
    private const string AppDataEnvVar = "CYVEREL_APPDATA_DIR";
    private const string IdentityNamespace = "identity";
    private const string LastUserKey = "nextui_last_user_id";
    /// <summary>
    /// Set on the first read of AppDataRoot and never cleared, so later changes to the environment
    /// variable have no effect in this process.
    /// </summary>
    private static string? _cachedRoot;
    /// <summary>
    /// Null after any user change, and rebuilt on the next read of UserDataRoot.
    /// </summary>
    private static string? _cachedUserRoot;
    private static string _currentUserId = "guest";
    public static string CurrentUserId
    {
        get
        {
            // A non-blank value stored in app.db that differs from the current id replaces it
            // here.
            TrySyncCurrentUserFromIdentityStore();
            return _currentUserId;
        }
        private set => _currentUserId = value;
    }

    public static string AppDataRoot
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_cachedRoot))
            {
                return _cachedRoot!;
            }

            var overridden = Environment.GetEnvironmentVariable(AppDataEnvVar);
            // A blank variable counts as unset.
            var base_ = !string.IsNullOrWhiteSpace(overridden)
                ? overridden!
                : GetDefaultBasePath();
            // An empty local application data path falls back to the executable's folder, which
            // then still gets the Library check and the CyveRel subfolder.
            if (string.IsNullOrWhiteSpace(base_))
            {
                base_ = AppContext.BaseDirectory;
            }

            // An overridden folder is only made absolute. The desktop Library check and the CyveRel
            // subfolder apply just to the default base.
            var root = !string.IsNullOrWhiteSpace(overridden)
                ? Path.GetFullPath(base_)
                : BuildAppDataRoot(base_);

            Directory.CreateDirectory(root);
            _cachedRoot = root;
            return root;
        }
    }

    public static string UserDataRoot
    {
        get
        {
            // The sync runs before the cache check because it may clear _cachedUserRoot, and
            // without it the folder of the previous user would be returned.
            TrySyncCurrentUserFromIdentityStore();
            if (!string.IsNullOrWhiteSpace(_cachedUserRoot))
            {
                return _cachedUserRoot!;
            }

            // For example, root /data and user u1 give /data/users/u1.
            var root = Path.Combine(AppDataRoot, "users", CurrentUserId);
            Directory.CreateDirectory(root);
            _cachedUserRoot = root;
            return root;
        }
    }

    /// <summary>
    /// Switch the currently-active user the resources are scoped to.
    /// </summary>
    public static void SetCurrentUser(string? userId)
    {
        var normalized = string.IsNullOrWhiteSpace(userId) ? "guest" : userId!;
        // Setting the same id keeps the cached user folder.
        if (string.Equals(_currentUserId, normalized, StringComparison.Ordinal)) return;
        _currentUserId = normalized;
        _cachedUserRoot = null;
    }

    private static void TrySyncCurrentUserFromIdentityStore()
    {
        try
        {
            // The database sits in the shared root, so this lookup does not depend on
            // UserDataRoot, which calls this method.
            var dbPath = Path.Combine(AppDataRoot, "app.db");
            if (!File.Exists(dbPath)) return;

            // The existence check above means read-only mode never has to create a file.
            using var connection = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT value
                FROM __kv
                WHERE ns = $ns AND key = $key
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$ns", IdentityNamespace);
            command.Parameters.AddWithValue("$key", LastUserKey);

            // A missing row, or a value that is not a string, gives null and leaves the user
            // unchanged.
            var userId = command.ExecuteScalar() as string;
            if (string.IsNullOrWhiteSpace(userId)) return;

            if (!string.Equals(_currentUserId, userId, StringComparison.Ordinal))
            {
                _currentUserId = userId;
                _cachedUserRoot = null;
            }
        }
        catch
        {
            // Keep path resolution resilient.
        }
    }

    /// <summary>
    /// One-shot migration helper: legacy installs stored resources at the root of
    /// AppDataRoot. When we encounter a layout without `users/`, move them into
    /// `users/guest/` so first-run data is preserved.
    /// </summary>
    public static void MigrateToUserLayout()
    {
        var root = AppDataRoot;
        var legacyCatalog = Path.Combine(root, "ebook-library-index.json");
        var guestRoot = Path.Combine(root, "users", "guest");
        var guestCatalog = Path.Combine(guestRoot, "ebook-library-index.json");

        // The move runs only when the root still has a catalog and users/guest has none, so after
        // one run later calls return here.
        if (!File.Exists(legacyCatalog) || File.Exists(guestCatalog)) return;

        Directory.CreateDirectory(guestRoot);
        var movableFiles = new[]
        {
            "ebook-library-index.json",
            "favorites.json",
            "reading-style-settings.json",
        };
        foreach (var file in movableFiles)
        {
            var src = Path.Combine(root, file);
            var dst = Path.Combine(guestRoot, file);
            // A file already at the destination is kept, and the root copy stays where it is.
            if (File.Exists(src) && !File.Exists(dst)) File.Move(src, dst);
        }

        var movableDirs = new[] { "covers", "split-books", "my-library-covers" };
        foreach (var dir in movableDirs)
        {
            var src = Path.Combine(root, dir);
            var dst = Path.Combine(guestRoot, dir);
            if (Directory.Exists(src) && !Directory.Exists(dst))
            {
                Directory.Move(src, dst);
            }
        }

        // local-library.db is shared and lives at the root.
        var localLibDb = Path.Combine(guestRoot, "local-library.db");
        var localLibDbOnRoot = Path.Combine(root, "local-library.db");
        // This moves the database back from the guest folder to the root, but only when the root
        // has none.
        if (File.Exists(localLibDb) && !File.Exists(localLibDbOnRoot))
        {
            File.Move(localLibDb, localLibDbOnRoot);
        }
        // Local library covers are shared as well and live at the root.
        var localLibCoverSrc = Path.Combine(guestRoot, "local-library-covers");
        var localLibCoverDst = Path.Combine(root, "local-library-covers");
        if (Directory.Exists(localLibCoverSrc))
        {
            if (!Directory.Exists(localLibCoverDst))
            {
                Directory.Move(localLibCoverSrc, localLibCoverDst);
            }
            else
            {
                // The target already exists, so move only the files it does not have yet.
                foreach (var entry in Directory.EnumerateFiles(localLibCoverSrc))
                {
                    // Files whose name already exists in the target stay in the guest folder, and
                    // subfolders are not moved.
                    var target = Path.Combine(localLibCoverDst, Path.GetFileName(entry));
                    if (!File.Exists(target)) File.Move(entry, target);
                }
            }
        }
    }

    private static string BuildAppDataRoot(string basePath)
    {
        // A found Library folder is used as it is, with no CyveRel subfolder, and basePath is
        // ignored.
        var desktopRoot = TryGetDesktopSharedRoot();
        if (!string.IsNullOrWhiteSpace(desktopRoot))
        {
            return desktopRoot!;
        }

        return Path.Combine(basePath, "CyveRel");
    }

    private static string? TryGetDesktopSharedRoot()
    {
        try
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(userProfile)) return null;

            var candidate = Path.Combine(userProfile, "Library");
            // Any one of these three markers is enough.
            var hasLegacyLayout =
                File.Exists(Path.Combine(candidate, "local-library.db")) ||
                File.Exists(Path.Combine(candidate, "ebook-library-index.json")) ||
                Directory.Exists(Path.Combine(candidate, "users"));
            return hasLegacyLayout ? candidate : null;
        }
        catch
        {
            // Any failure here just means there is no Library root.
            return null;
        }
    }

    private static string GetDefaultBasePath()
    {
        // GetFolderPath can return an empty string, which AppDataRoot handles.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return local;
    }

    public static string Combine(params string[] segments)
    {
        var root = AppDataRoot;
        foreach (var segment in segments)
        {
            // Combine("covers", "a.jpg") gives <root>/covers/a.jpg, while a rooted segment
            // replaces everything before it.
            root = Path.Combine(root, segment);
        }
        return root;
    }

    public static string CombineUser(params string[] segments)
    {
        // Reading UserDataRoot also runs the identity sync, so the path follows the user stored in
        // app.db.
        var root = UserDataRoot;
        foreach (var segment in segments)
        {
            root = Path.Combine(root, segment);
        }
        return root;
    }
}
