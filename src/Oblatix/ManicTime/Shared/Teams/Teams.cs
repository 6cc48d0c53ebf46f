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

public class Team : IStoredRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public TeamMember[] Members { get; set; } = [];

    public Team RemoveMember(int userId) => new() { Id = Id, Name = Name, Members = Members.Where(a => a.User.UserId != userId).ToArray() };
}

public class TeamDatabase(JsonStore store) : RecordDatabase<Team>(store, "Teams");
