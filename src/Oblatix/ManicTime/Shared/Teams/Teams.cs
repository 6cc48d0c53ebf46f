using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>A team member holds, on the team, the operations listed for it (a team lead holds ViewUsers).</summary>
public class TeamMember
{
    public ServerUser User { get; set; } = null!;
    public Operation[] Operations { get; set; } = [];
}

public class Team
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public TeamMember[] Members { get; set; } = [];

    public Team RemoveMember(int userId) => new() { Id = Id, Name = Name, Members = Members.Where(a => a.User.UserId != userId).ToArray() };
}

public class TeamDatabase(JsonStore store)
{
    private const string Table = "Teams";

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(store.GetAll<Team>(Table).ToArray());

    public Task SaveAsync(Team team, CancellationToken cancellationToken)
    {
        if (team.Id == 0) store.Insert(Table, id => { team.Id = id; return team; });
        else store.Put(Table, team.Id.ToString(), team);
        return Task.CompletedTask;
    }
}
