/*
 * Stores server roles, each with a name, its operations and its user ids. Both public removals go
 * through RemoveUsersAsync. It loads all roles, rewrites UserIds for the roles that hold a
 * matching id, and saves each changed role; roles without a match are not saved.
 */
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>A server role grants its operations to its users.</summary>
public class ServerRole : IStoredRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public Operation[] Operations { get; set; } = [];
    public int[] UserIds { get; set; } = [];
}

public class ServerRoleDatabase(JsonStore store, IUserDatabase userDatabase) : RecordDatabase<ServerRole>(store, "ServerRoles")
{

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken) => RemoveUsersAsync(a => a == userId);

    /// <summary>Takes out of the roles the users that are marked deleted or no longer exist.</summary>
    public async Task RemoveAssignmentsForDeletedUsersAsync(CancellationToken cancellationToken)
    {
        var liveUserIds = await userDatabase.GetLiveUserIdsAsync(cancellationToken);
        await RemoveUsersAsync(a => !liveUserIds.Contains(a));
    }

    private async Task RemoveUsersAsync(Func<int, bool> remove)
    {
        // Uses CancellationToken.None throughout, so once a removal has started it runs to the
        // end.
        foreach (var role in (await GetAllAsync(CancellationToken.None)).Where(a => a.UserIds.Any(remove)))
        {
            // The predicate runs again for each id; for example, UserIds [1, 2, 3] with 2 removed
            // become [1, 3].
            role.UserIds = role.UserIds.Where(a => !remove(a)).ToArray();
            await SaveAsync(role, CancellationToken.None);
        }
    }
}
