/*
 * Forwards the reader's background seed hex to the global page service, for the page that matches
 * the content.
 */
using NextUI.Blazor.Services;
using NxReader.Core.Contracts;
using NxReader.Core.Services;

namespace CyveRel.Services.ReaderHost;

public sealed class CyveRelReaderShellThemeHost : IReaderShellThemeHost
{
    private readonly IGlobalPageService _globalPages;

    public CyveRelReaderShellThemeHost(IGlobalPageService globalPages)
    {
        _globalPages = globalPages;
    }

    /// <summary>
    /// The page id comes from ReaderRouteHelper.BuildGlobalPageId, as in the navigation host. The
    /// update runs synchronously and the token is not used.
    /// </summary>
    public Task SyncBackgroundSeedAsync(string contentType, string contentId, string? backgroundSeedHex, CancellationToken ct = default)
    {
        _globalPages.UpdateBackgroundSeedHex(
            ReaderRouteHelper.BuildGlobalPageId(contentType, contentId),
            backgroundSeedHex);
        return Task.CompletedTask;
    }
}
