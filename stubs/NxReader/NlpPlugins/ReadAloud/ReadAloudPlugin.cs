// Stand-in for NxReader.NlpPlugins.ReadAloud.ReadAloudPlugin (the maker's NLP plugins): the
// reader's read-aloud plugin, registered by the host. Surface only; the project calls no member
// of it yet.
using NxReader.Core.Contracts.Plugins;

namespace NxReader.NlpPlugins.ReadAloud;

public sealed class ReadAloudPlugin : IReaderReadAloudPlugin
{
}
