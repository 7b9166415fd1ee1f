using CyveRel.Services;

namespace CyveRel.Tests;

/// <summary>
/// Tests that switch AppDataPaths' current user: they run alone, in a data folder of their own.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppDataCollection : ICollectionFixture<AppDataCollection.Folder>
{
    public const string Name = "AppDataPaths";

    public sealed class Folder
    {
        // The first AppDataPaths access fixes the data root for the process.
        public Folder() => Environment.SetEnvironmentVariable("CYVEREL_APPDATA_DIR",
            Path.Combine(Path.GetTempPath(), "cyverel-tests-" + Guid.NewGuid().ToString("N")));
    }

    /// <summary>
    /// Switches to a user nobody used before and returns its id.
    /// </summary>
    public static string NewUser()
    {
        var userId = "test-" + Guid.NewGuid().ToString("N");
        AppDataPaths.SetCurrentUser(userId);
        return userId;
    }
}
