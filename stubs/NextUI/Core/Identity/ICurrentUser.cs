// Stand-in for NextUI.Core.Identity's current user contract; NextUI.Identity.IdentityService holds
// the signed-in one.
namespace NextUI.Core.Identity;

public interface ICurrentUser
{
    bool IsAuthenticated { get; }

    string UserId { get; }

    string? DisplayName { get; }

    string? Email { get; }

    string? AvatarUrl { get; }

    IReadOnlyList<string> Roles { get; }

    IReadOnlyList<string> Groups { get; }

    IReadOnlyDictionary<string, string> Claims { get; }

    event Action? Changed;

    bool IsInRole(string role);

    bool IsInGroup(string group);

    bool HasPermission(string permission);

    IReadOnlyList<string> GetClientRoles(string clientId);

    bool HasClientRole(string clientId, string role);
}
