/*
 * Builds, for each given user, the set of operations the current user may perform on them, from
 * the authentication type and one license check shared by all.
 */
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

public partial class UserService : IUserService
{
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        string authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        // This is read once and shared by every user in the result.
        bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        // One per-user builder is wrapped once, and the same wrapper serves every entry.
        UsersAllowedOperationsBuilder usersOperationBuilder = new(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));

        // Entries are keyed by UserId, so passing the same user twice makes ToDictionary throw.
        return users.ToDictionary(a => a.UserId, usersOperationBuilder.GetAllowedOperations);
    }
}
