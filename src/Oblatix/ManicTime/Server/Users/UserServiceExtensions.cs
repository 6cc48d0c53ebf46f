/*
 * Single-user shortcut over the batch GetAllowedOperationsAsync. It wraps the user in a
 * one-element array and returns that entry's operations. Single throws if the result holds
 * anything other than exactly one entry.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
    {
        var result = await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken)
            .ConfigureAwait(false);
        return result.Single().Value;
    }
}
