using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>A server role grants its operations to its users.</summary>
public class ServerRole
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public Operation[] Operations { get; set; } = [];
    public int[] UserIds { get; set; } = [];
}

public class ServerRoleDatabase(JsonStore store, IUserDatabase userDatabase)
{
    private const string Table = "ServerRoles";

    public Task<ServerRole[]> GetAllAsync(CancellationToken cancellationToken) =>
        Task.FromResult(store.GetAll<ServerRole>(Table).ToArray());

    public Task<ServerRole> SaveAsync(ServerRole role, CancellationToken cancellationToken)
    {
        if (role.Id == 0)
            return Task.FromResult(store.Insert(Table, id => { role.Id = id; return role; }));
        store.Put(Table, role.Id.ToString(), role);
        return Task.FromResult(role);
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken) => RemoveUsersAsync(a => a == userId);

    /// <summary>Takes out of the roles the users that are marked deleted or no longer exist.</summary>
    public async Task RemoveAssignmentsForDeletedUsersAsync(CancellationToken cancellationToken)
    {
        var liveUserIds = (await userDatabase.GetAllUsersAsync(cancellationToken)).Where(a => !a.Deleted).Select(a => a.UserId).ToHashSet();
        await RemoveUsersAsync(a => !liveUserIds.Contains(a));
    }

    private Task RemoveUsersAsync(Func<int, bool> remove)
    {
        foreach (var role in store.GetAll<ServerRole>(Table).Where(a => a.UserIds.Any(remove)))
        {
            role.UserIds = role.UserIds.Where(a => !remove(a)).ToArray();
            store.Put(Table, role.Id.ToString(), role);
        }
        return Task.CompletedTask;
    }
}
