using NextUI.Identity;

namespace CyveRel.Services;

/// <summary>
/// Tells pages that the current user changed, so they reload that user's data.
/// </summary>
public interface IUserSessionService
{
    event Action? UserSwitched;
}

public sealed class UserSessionService : IUserSessionService
{
    /// <summary>
    /// The identity service raises its current user's Changed after a switch has been stored, so
    /// UserSwitched follows the switch.
    /// </summary>
    public UserSessionService(IIdentityService identityService)
    {
        identityService.CurrentUser.Changed += () => UserSwitched?.Invoke();
    }

    public event Action? UserSwitched;
}
