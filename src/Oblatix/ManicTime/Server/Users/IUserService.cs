using System.DirectoryServices;
using Oblatix.ManicTime.Server.Helpers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
}

public interface IWindowsUserFinder
{
    WindowsUser? Find(string username);

    WindowsUser? FindBySecurityId(string securityIdentifier);

    /// <summary>Null where no directory can be searched.</summary>
    DirectorySearcher? GetDirectorySearcher();

    Task<ActiveDirectoryUser?> FindAsync(DirectorySearcher directorySearcher, ServerUser user, CancellationToken cancellationToken);

    Task<ActiveDirectoryUser[]> FindAllUsersAsync(DirectorySearcher directorySearcher, CancellationToken cancellationToken);
}

public class GetOrCreateUserResult(ServerUser? user, ResultStatus status = ResultStatus.Success, Exception? exception = null)
{
    public ServerUser? User { get; } = user;
    public ResultStatus Status { get; } = status;
    public Exception? Exception { get; } = exception;
}

public class UserNotFoundException() : Exception("User not found.");

/// <summary>What the user service offers on one user, and two marks: Disabled and IsLastAdmin.</summary>
[Flags]
public enum ServerUserOperation
{
    None = 0,
    Lock = 1,
    Unlock = 2,
    Deactivate = 4,
    Delete = 8,
    ChangeEmail = 16,
    SetPrimaryTeam = 32,
    ResetPassword = 64,
    ForgetPassword = 128,
    ClearSystemData = 256,
    DeletePrivateTimelines = 512,
    Disabled = 1024,
    IsLastAdmin = 2048
}

/// <summary>
/// The operations allowed on a user, for the current user, the authentication type and whether seats
/// remain. Password and lock operations exist only for the server's own sign-in; the e-mail changes
/// for the own sign-in and Windows. Nobody locks, deactivates or deletes themselves or the built-in
/// administrator (the last administrator). A user archived past the seat limit is disabled: only
/// deleting it is allowed.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var result = new HashSet<ServerUserOperation>();
        if (user.Archived && !isUserCountBelowLicenseLimit)
        {
            result.Add(ServerUserOperation.Disabled);
            if (!user.IsBuiltIn && user.UserId != currentUserId) result.Add(ServerUserOperation.Delete);
            return result;
        }

        var ownSignIn = authenticationType == ManicTimeUser.Type && user.UserType == ManicTimeUser.Type;
        result.UnionWith([ServerUserOperation.SetPrimaryTeam, ServerUserOperation.ClearSystemData, ServerUserOperation.DeletePrivateTimelines]);
        if (ownSignIn || (authenticationType == "Windows" && user.UserType == "Windows"))
            result.Add(ServerUserOperation.ChangeEmail);
        if (ownSignIn)
            result.UnionWith([ServerUserOperation.ResetPassword, user.LockSecret == null ? ServerUserOperation.Lock : ServerUserOperation.Unlock]);
        if (ownSignIn && !user.IsBuiltIn)
            result.Add(ServerUserOperation.ForgetPassword);

        if (user.IsBuiltIn)
            result.Add(ServerUserOperation.IsLastAdmin);
        if (user.IsBuiltIn || user.UserId == currentUserId)
            result.ExceptWith([ServerUserOperation.Lock, ServerUserOperation.Deactivate, ServerUserOperation.Delete]);
        else
            result.UnionWith([ServerUserOperation.Deactivate, ServerUserOperation.Delete]);
        return result;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder builder)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => builder.Build(user);
}

/// <summary>Gives a duplicate user name the directory's name of the same account.</summary>
public class DuplicateUsernameRenamer
{
    public bool TryRenameUsernameFromActiveDirectory(ServerUser user, ActiveDirectoryUser[] directoryUsers, out string newUsername)
    {
        var directoryUser = directoryUsers.FirstOrDefault(a => a.UserKey == user.UserKey);
        newUsername = directoryUser?.Username ?? user.Username;
        return directoryUser != null && directoryUser.Username != user.Username;
    }
}
