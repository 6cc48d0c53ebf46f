using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Users of the server's own sign-in type are keyed by their lower-cased user name. A locked (lock
/// secret set), deleted, deactivated or archived user cannot sign in.
/// </summary>
public class UserSignIn(IUserDatabase userDatabase, PasswordHasher passwordHasher)
{
    public async Task<ServerUser?> FindUserAsync(string? username, string? password, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return null;
        var source = new ManicTimeUser(username);
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(source.UserType, source.UserKey), cancellationToken);
        return users.SingleOrDefault(a =>
            a.LockSecret == null && !a.Deleted && !a.Deactivated && !a.Archived && passwordHasher.VerifyPassword(a.Password, password));
    }
}
