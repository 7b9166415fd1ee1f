// Stand-in for NextUI.Sync.Engine: the sync engine. Surface only; the engine comes with "Library
// sync: projection, the sync engine and materialization".
namespace NextUI.Sync.Engine;

public interface ISyncEngine
{
}

public sealed class SyncEngine : ISyncEngine
{
}
