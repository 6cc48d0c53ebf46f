/*
 * Refreshes a stored user's username, display name and email from the matching Windows account.
 * This happens only when the server uses Windows authentication and the user's key resolves to an
 * account, and the user is saved only when some value differs.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <param name="user">User from <see cref="IUserDatabase"/>.</param>
    public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory");
        var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
            ? _windowsUserFinder.FindBySecurityId(user.UserKey)
            : null;
        if (windowsUser == null)
            return;

        // The details lookup is capped at 30 seconds. A timeout, or an account without details,
        // gives null, and the stored name and email are then kept.
        var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);

        var nameChanged = userDetails?.Name is not null && user.DisplayName != userDetails.Name;
        // The save is skipped only when the name is unchanged, the username matches, and the email
        // is either unavailable or already equal.
        if (!nameChanged && user.Username == windowsUser.Username && (userDetails?.Email is null || user.Email == userDetails.Email))
            return;

        // Missing details fall back to the stored display name and email. The username always
        // comes from the Windows account.
        await _userDatabase.SaveAsync(user.Update(
            username: windowsUser.Username,
            displayName: userDetails?.Name ?? user.DisplayName,
            authenticationId: user.UserKey,
            email: userDetails?.Email ?? user.Email), cancellationToken)
            .ConfigureAwait(false);
    }
}
