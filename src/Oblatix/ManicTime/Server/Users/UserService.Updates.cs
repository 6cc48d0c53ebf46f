/*
 * Updates stored users one at a time: each method loads a record through _userDatabase, applies a
 * single change through a ServerUser method, and writes the returned object back with SaveAsync.
 * Lookups use SingleOrDefault, so more than one matching record throws instead of picking one.
 * Each method runs inside a Profiler.Task scope that is disposed when it returns.
 */
using System.DirectoryServices.ActiveDirectory;
using System.Linq.Expressions;
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Returns null when no user has userId; otherwise it returns whatever SaveAsync returns. A
    /// null primaryTeamId is passed on unchanged.
    /// </summary>
    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
    {
        using var profilerTask = Profiler.Task("UserService.SetPrimaryTeamAsync");

        ServerUser? user = (await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserIds(userId),
                cancellationToken)
            .ConfigureAwait(false))
            .SingleOrDefault();
        if (user == null)
        {
            return null;
        }

        // The result is reassigned because the change is carried by the returned object, and that
        // object is what gets saved.
        user = user.SetPrimaryTeamId(primaryTeamId);
        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task SetMailErrorAsync(
        int userId,
        string mailError,
        CancellationToken cancellationToken)
    {
        using var profilerTask = Profiler.Task("UserService.SetMailErrorAsync");

        ServerUser? user = (await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserIds(userId),
                cancellationToken)
            .ConfigureAwait(false))
            .SingleOrDefault();
        // Unlike SetPrimaryTeamAsync, a missing user throws here instead of returning null.
        if (user == null)
        {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }

        // Only users of type "ManicTime" whose LockSecret is non-empty get a mail error recorded;
        // any other user throws before anything is saved.
        if (user.UserType != "ManicTime")
        {
            throw new InvalidOperationException("Invalid user type");
        }

        if (string.IsNullOrEmpty(user.LockSecret))
        {
            throw new InvalidOperationException("Invalid user active status.");
        }

        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var profilerTask = Profiler.Task("UserService.UnlockUserAsync");

        // The cast throws InvalidCastException when the source is not a ManicTimeUser.
        var manicTimeUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret)
            || string.IsNullOrEmpty(manicTimeUser.Password)
            || string.IsNullOrEmpty(manicTimeUser.Token)
            || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        // The lookup ignores the caller's token, so only the save honours cancellation.
        ServerUser? existingUser = (await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                CancellationToken.None)
            .ConfigureAwait(false))
            .SingleOrDefault();
        // An unknown user and a wrong or missing lock secret both return null, so callers cannot
        // tell them apart.
        if (existingUser == null || existingUser.LockSecret == null || !_passwordHasher.VerifyPassword(existingUser.LockSecret, manicTimeUser.LockSecret))
        {
            return null;
        }

        // The password is stored as a hash, while the token and cookie secret are encrypted with
        // TripleDesHelper.
        string passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        string? token = TripleDesHelper.Encrypt(manicTimeUser.Token);
        string? cookieSecret = TripleDesHelper.Encrypt(manicTimeUser.CookieSecret);
        var toUpdate = existingUser.Unlock(passwordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(toUpdate, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateNamesFromActiveDirectoryAsync(
        IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        using var profilerTask = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");

        foreach (ServerUser user in users)
        {
            // Users are awaited one after another, so a failure stops the remaining updates.
            await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
        }
    }

}
