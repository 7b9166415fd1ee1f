// Stand-in for NextUI.Identity's identity service: the signed-in user and signing in as a local
// user. Surface only; it comes with "Accounts: local users, switching user, signing in to a sync
// server".
using NextUI.Core.Identity;

namespace NextUI.Identity;

public interface IIdentityService
{
    ICurrentUser CurrentUser { get; }

    Task LoginAsync(string userId);
}

public sealed class IdentityService : IIdentityService
{
    public ICurrentUser CurrentUser => throw new NotSupportedException("Pending: Accounts: local users, switching user, signing in to a sync server");

    public Task LoginAsync(string userId) => throw new NotSupportedException("Pending: Accounts: local users, switching user, signing in to a sync server");
}
