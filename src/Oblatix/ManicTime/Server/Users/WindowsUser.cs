using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <example cref="WindowsSecurityIdentifier">Security identifier serves as a user key.</example>
/// <param name="getUserDetailsBySidAsync">
/// Can be used to get User's email or display name.
/// Input parameter is <see cref="UserKey"/>
/// </param>
/// <param name="username"><c>DOMAIN\user</c></param>
/// <param name="securityId"><paramref name="username"/> is translated to this value.</param>
[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
    /// <summary>
    /// When null, details are never looked up and GetUserDetailsAsync always returns null.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<UserDetails?>>? _getUserDetailsBySidAsync;
    public string UserType => "Windows";

    public string UserKey { get; }
    public string Username { get; }
    public int UserId { get; set; }
    public UserModifiableFields UserModifiableFields { get; } = new();

    public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null)
    {
        UserKey = securityId;
        Username = username;
        _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
    }

    public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null)
    {
        if (windowsIdentity == null)
            throw new ArgumentNullException(nameof(windowsIdentity));
        // User is null for anonymous identities, and the SID is required because it becomes
        // UserKey.
        if (windowsIdentity.User == null)
            throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
        return new WindowsUser(
            windowsIdentity.User.ToString(),
            windowsIdentity.Name,
            getUserDetailsBySidAsync);
    }

    /// <summary>
    /// Try to find detailed user info.
    /// </summary>
    /// <returns>
    /// Details or null if system user is not found.
    /// </returns>
    public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_getUserDetailsBySidAsync is null)
            return null;
        // Linked source so that cancelling it stops both the delay and the lookup, without
        // cancelling the caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var task = _getUserDetailsBySidAsync(UserKey, cts.Token);
        // Races the lookup against the timeout rather than waiting on it indefinitely.
        var completedTask = await Task.WhenAny(Task.Delay(timeout, cts.Token), task);
        // Stops whichever of the delay or lookup is still running.
        cts.Cancel();

        // Caller cancellation throws even if the lookup finished in time.
        cancellationToken.ThrowIfCancellationRequested();
        if (completedTask == task)
#pragma warning disable CS8603
            return await task;
#pragma warning restore CS8603

        // Timed out, which the caller sees the same as "user not found".
        return null;
    }
}
