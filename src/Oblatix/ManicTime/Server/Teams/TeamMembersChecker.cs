/*
 * Finds the other users on the teams where the current user is a member that holds a given
 * operation. Members of the current user's other teams are left out.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
{
    /// <summary>The other members of the teams on which the current user holds the operation.</summary>
    public async Task<ServerUser[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        var teams = await teamDatabase.GetAllAsync(cancellationToken);
        // Example: with team A holding the current user (with the operation) and user 5, and team
        // B holding the current user (without it) and user 7, only user 5 is returned. A user on
        // several such teams appears once, by UserId.
        return teams
            .Where(t => t.Members.Any(m => m.User.UserId == userId && m.Operations.Contains(operation)))
            .SelectMany(t => t.Members.Select(m => m.User))
            .Where(a => a.UserId != userId)
            .DistinctBy(a => a.UserId)
            .ToArray();
    }
}
