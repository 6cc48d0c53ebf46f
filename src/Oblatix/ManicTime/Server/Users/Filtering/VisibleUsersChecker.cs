/*
 * Decides which server users the current user may see. The checks narrow in order. An empty id
 * list returns nothing at once. Multitenant mode limits the answer to the current user. A request
 * for only the current user is answered without a database read. Otherwise users are loaded, then
 * returned in full when the authorization token grants ViewUsers, or filtered down to the current
 * user plus the teammates the current user may view.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public VisibleUsersChecker(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor, 
        IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings,
        TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A null id list means every user; a non-null list restricts the result to those ids.
    /// </summary>
    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
    {
        if (userIdsToCheck?.Length == 0)
            return Array.Empty<ServerUser>();

        if (_multitenancySettings.Enabled)
        {
            // In multitenant mode only the current user can be returned. For example, with a
            // current id of 7, the ids [5, 7] give just the current user and [5] gives an empty
            // array.
            if(userIdsToCheck is null || userIdsToCheck.Contains(_userAccessor.User.UserId))
                return new[] { _userAccessor.User };
            return Array.Empty<ServerUser>();
        }

        if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
        {
            // We know specific user,
            // return self.
            // It is temporary shortcut missing teams logic.
            return new [] { _userAccessor.User };
        }

        var users = userIdsToCheck is null
            ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

        // With the global ViewUsers permission, no team filtering is applied to the loaded users.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
            return users;

        var teamMembersOfCurrentUser = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(
            Operation.ViewUsers, 
            cancellationToken)
            .ConfigureAwait(false);

        // The current user's own id is always added, so a user with no authorized teammates still
        // sees themself.
        var returnUserIds = teamMembersOfCurrentUser
            .Select(a => a.UserId)
            .Append(_userAccessor.User.UserId)
            .ToHashSet();

        // Filtering runs over the users the database returned, so requested ids that the database
        // does not return never appear in the result.
        return users
            .Where(a => returnUserIds.Contains(a.UserId))
            .ToArray();
    }
}
