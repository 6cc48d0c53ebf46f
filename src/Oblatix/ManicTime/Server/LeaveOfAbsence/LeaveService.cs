/*
 * Stores leave-of-absence records and leave types as JSON record tables. LeaveService saves a new
 * leave from its fields and removes leaves either by user or for every user that
 * GetLiveUserIdsAsync does not return. LeaveTypeDatabase only adds a delete-all.
 */
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class Leave : IStoredRecord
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
public class LeaveService(JsonStore store, IUserDatabase userDatabase) : RecordDatabase<Leave>(store, "Leaves")
{
    /// <summary>
    /// Id is left unset (0) on the new record.
    /// </summary>
    public Task LeaveAsync(int userId, DateTime start, DateTime end, int? leaveTypeId, string? note, int? approverId, double? hours, bool approved,
        CancellationToken cancellationToken) =>
        SaveAsync(new Leave
        {
            UserId = userId, Start = start, End = end, LeaveTypeId = leaveTypeId, Note = note, ApproverId = approverId, Hours = hours, Approved = approved,
        }, cancellationToken);

    /// <summary>
    /// The token is not passed on, because DeleteWhereAsync takes only the filter.
    /// </summary>
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => DeleteWhereAsync(a => a.UserId == userId);

    /// <summary>Drops the leaves of users that are marked deleted or no longer exist.</summary>
    public async Task RemoveAssignmentsForDeletedUsersAsync(CancellationToken cancellationToken)
    {
        var liveUserIds = await userDatabase.GetLiveUserIdsAsync(cancellationToken);
        // Every leave whose UserId is not among the live ids is removed, including ids that never
        // belonged to a user.
        await DeleteWhereAsync(a => !liveUserIds.Contains(a.UserId));
    }
}

public class LeaveType : IStoredRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public class LeaveTypeDatabase(JsonStore store) : RecordDatabase<LeaveType>(store, "LeaveTypes")
{
    /// <summary>Deletes every leave type of the tenant (of the server, without multitenancy).</summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => DeleteWhereAsync(_ => true);
}
