using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>A server role grants its operations to its users.</summary>
public class ServerRole
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public Operation[] Operations { get; set; } = [];
    public int[] UserIds { get; set; } = [];
}

public class ServerRoleDatabase(JsonStore store)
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
}
