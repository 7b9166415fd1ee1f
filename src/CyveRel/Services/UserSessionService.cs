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
    public event Action? UserSwitched;
}
