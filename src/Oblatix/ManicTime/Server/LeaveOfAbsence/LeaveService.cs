using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class Leave
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public int? LeaveTypeId { get; set; }
    public string? Note { get; set; }
    public int? ApproverId { get; set; }
    public double? Hours { get; set; }
    public bool Approved { get; set; }
}

/// <summary>The users' leaves of absence.</summary>
public class LeaveService(JsonStore store, IUserDatabase userDatabase)
{
    private const string Table = "Leaves";

    public Task<Leave[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(store.GetAll<Leave>(Table).ToArray());

    public Task LeaveAsync(int userId, DateTime start, DateTime end, int? leaveTypeId, string? note, int? approverId, double? hours, bool approved,
        CancellationToken cancellationToken)
    {
        store.Insert(Table, id => new Leave
        {
            Id = id, UserId = userId, Start = start, End = end, LeaveTypeId = leaveTypeId, Note = note, ApproverId = approverId, Hours = hours, Approved = approved,
        });
        return Task.CompletedTask;
    }

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        foreach (var leave in store.GetAll<Leave>(Table).Where(a => a.UserId == userId))
            store.Delete(Table, leave.Id.ToString());
        return Task.CompletedTask;
    }

    /// <summary>Drops the leaves of users that are marked deleted or no longer exist.</summary>
    public async Task RemoveAssignmentsForDeletedUsersAsync(CancellationToken cancellationToken)
    {
        var liveUserIds = (await userDatabase.GetAllUsersAsync(cancellationToken)).Where(a => !a.Deleted).Select(a => a.UserId).ToHashSet();
        foreach (var leave in store.GetAll<Leave>(Table).Where(a => !liveUserIds.Contains(a.UserId)))
            store.Delete(Table, leave.Id.ToString());
    }
}

public class LeaveType
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public class LeaveTypeDatabase(JsonStore store)
{
    private const string Table = "LeaveTypes";

    public Task<LeaveType[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(store.GetAll<LeaveType>(Table).ToArray());

    public Task SaveAsync(LeaveType leaveType, CancellationToken cancellationToken)
    {
        store.Insert(Table, id => { leaveType.Id = id; return leaveType; });
        return Task.CompletedTask;
    }

    /// <summary>Deletes every leave type of the tenant (of the server, without multitenancy).</summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        foreach (var leaveType in store.GetAll<LeaveType>(Table))
            store.Delete(Table, leaveType.Id.ToString());
        return Task.CompletedTask;
    }
}
