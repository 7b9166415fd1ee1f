/*
 * Declares UI capability flags and per-root checks for whether a root needs reconnecting, with an
 * optional message.
 */
namespace CyveRel.Services.LocalLibrary;

public interface ILocalLibraryRootUiCapabilityService
{
    LocalLibraryRootUiCapabilities GetCapabilities();

    bool NeedsReconnect(LocalLibraryRoot root);

    string? GetReconnectMessage(LocalLibraryRoot root);
}
