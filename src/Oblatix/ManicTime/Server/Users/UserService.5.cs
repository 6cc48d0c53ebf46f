using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService(IUserDatabase userDatabase, IGlobalAppSettings globalAppSettings, UserUpdateService userUpdateService)
    : IUserService
{
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly IGlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly AsyncLock _getOrCreateUserLock = new();

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.GetOrCreateUserAsync");
        // Serialises get-or-create per user type and key, so two concurrent logins for the same
        // user cannot both see no row and insert duplicates. Different keys do not block each
        // other.
        using var lockRelease = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if more than one row matches, so the lock above is what keeps
        // type and key unique.
        ServerUser user = users.SingleOrDefault();

        if (user == null) {
            // Users of this type are never created here; they must already exist in the database.
            if (userSource.GetType() == typeof(ManicTimeUser)) {
                throw new UserNotFoundException();
            }

            using (Profiler.Task("CreateUser")) {
                // Details may come back null, for example on timeout, and then the user is created
                // with an empty name and a null email.
                var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", details?.Name ?? "", details?.Email);

                // The limit is checked before saving, so the new user is not yet part of the
                // count.
                if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
                {
                    user = user.Archive();     // Create archived if license limit is reached
                } 
                
                user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(user, created: true);
        }


        // A null username from the source is treated as empty, so the comparison does not trigger
        // a save on every call.
        if (user.Username != (userSource.Username ?? "")) {
            user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.Name, user.UserKey, null), cancellationToken).ConfigureAwait(false);
        }

        return new GetOrCreateUserResult(user, created: false);
    }

    public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.GetAsync");

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
        return users.SingleOrDefault();
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.GetOrCreateUsersAsync");

        var result = new List<ServerUser> { };

        // Users are processed one at a time, so a failure stops the loop and nothing is returned
        // for any of them.
        foreach (var userSource in userSources)
        {
            var user = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
            result.Add(user.User);
        }

        return result.ToArray();
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        string authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        // This is read once and shared by every user in the result.
        bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        UsersAllowedOperationsBuilder usersOperationBuilder = new(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));

        return users.ToDictionary(a => a.UserId, usersOperationBuilder.GetUserAllowedOperations);
    }
}
