/*
 * Declares the binding contract and its data shapes. A caller asks for availability, then binds an
 * existing account or registers a new one, and reads the outcome from the result object.
 */
namespace NxReader.Library.Services.Sync;

/// <summary>
/// Binds the current local user to an account on the active sync server's sign-in server, either
/// an existing account or one created here.
/// </summary>
public interface IRemoteIdentityBindingService
{
    /// <summary>
    /// Its flags say whether there is an active server and whether sign-in and sign-up are offered.
    /// Message is optional text that comes with them.
    /// </summary>
    Task<RemoteIdentityBindingAvailability> GetBindingAvailabilityAsync(
        CancellationToken cancellationToken = default);

    Task<RemoteIdentityBindingResult> BindExistingAccountAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default);

    Task<RemoteIdentityBindingResult> CreateAndBindAccountAsync(
        RemoteIdentityRegistrationRequest request,
        CancellationToken cancellationToken = default);
}

public sealed class RemoteIdentityBindingAvailability
{
    public bool HasActiveServer { get; init; }

    public bool CanSignIn { get; init; }

    public bool CanSignUp { get; init; }

    public string? Message { get; init; }
}

public sealed class RemoteIdentityBindingResult
{
    public bool Success { get; init; }

    public string? ErrorMessage { get; init; }

    public string? LocalUserId { get; init; }

    public string? SyncUserId { get; init; }
}

/// <summary>
/// All fields here are nullable and init-only, as in the other two classes.
/// </summary>
public sealed class RemoteIdentityRegistrationRequest
{
    public string? Username { get; init; }

    public string? Password { get; init; }

    public string? DisplayName { get; init; }

    public string? Email { get; init; }
}
