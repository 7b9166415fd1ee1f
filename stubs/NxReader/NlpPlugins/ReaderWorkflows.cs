// Stand-in for NxReader.NlpPlugins.ReaderDigestWorkflow and NlpTranslationWorkflowFactory (the
// maker's NLP plugins): the reader's digest and translation workflows, registered by the host.
// Surfaces only; the project calls no member of them yet.
using NxReader.Core.Contracts;

namespace NxReader.NlpPlugins;

public sealed class ReaderDigestWorkflow : IReaderDigestWorkflow
{
}

public sealed class NlpTranslationWorkflowFactory : IReaderTranslationWorkflowFactory
{
}
