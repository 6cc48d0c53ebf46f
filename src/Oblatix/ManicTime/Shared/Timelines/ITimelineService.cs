/*
 * Contract for reading, saving, deleting and moving timelines, which are addressed by a string key
 * and belong to users identified by an integer id. Deleting by key always carries a reason and may
 * carry details, and every call takes a cancellation token.
 */
namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task<Timeline> SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, string? details = null, CancellationToken cancellationToken = default);

    Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken);

    /// <summary>Deletes the timelines whose owner is marked as deleted or no longer exists.</summary>
    Task DeleteTimelinesOfDeletedUsersAsync(CancellationToken cancellationToken);

    Task TransferTimelinesAsync(int discardedUserId, int newUserId, CancellationToken cancellationToken);
}
