/*
 * Keeps timelines as JSON records in the Timelines table, keyed by TimelineKey, and serves both
 * ITimelineService and ITimelineRepository. All reads and writes go to JsonStore synchronously and
 * are wrapped in completed tasks. Every delete path ends in DeleteTimelineAsync, whether it works
 * by user, for users no longer live, or by user type. DeleteTimelineAsync ignores unknown keys and
 * logs each deletion with its reason.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Timelines;

public interface ITimelineRepository
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task DeleteManicTimeUserTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task DeleteWindowsUserTimelineAsync(string timelineKey, CancellationToken cancellationToken);
}

/// <summary>The timelines' store: one JSON record a timeline in the server database, by key.</summary>
public class TimelineService(JsonStore store, IUserDatabase userDatabase) : ITimelineService, ITimelineRepository
{
    private const string Table = "Timelines";

    /// <summary>
    /// Returns null for an unknown key.
    /// </summary>
    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        Task.FromResult(store.Get<Timeline>(Table, timelineKey));

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) =>
        Task.FromResult(store.GetAll<Timeline>(Table).ToArray());

    public Task<Timeline> SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        // The timeline is stored under its own key, and the same object is returned.
        store.Put(Table, timeline.TimelineKey, timeline);
        return Task.FromResult(timeline);
    }

    public Task DeleteTimelineAsync(string timelineKey, string reason, string? details = null, CancellationToken cancellationToken = default)
    {
        // A missing key is neither an error nor logged, so a repeated delete does nothing.
        if (store.Get<Timeline>(Table, timelineKey) == null)
            return Task.CompletedTask;
        store.Delete(Table, timelineKey);
        // Example: key k1 with reason DeleteUser and details x logs "Timeline k1 deleted:
        // DeleteUser (x)".
        ApplicationLog.WriteInfo("Timeline {0} deleted: {1}{2}", timelineKey, reason, details == null ? "" : " (" + details + ")");
        return Task.CompletedTask;
    }

    public async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        // Iterates over an array that was already loaded, so deleting inside the loop does not
        // disturb the iteration.
        foreach (var timeline in await GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        {
            if (timeline.OwnerId == userId)
                await DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task DeleteTimelinesOfDeletedUsersAsync(CancellationToken cancellationToken)
    {
        var liveUserIds = await userDatabase.GetLiveUserIdsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var timeline in await GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        {
            // Timelines whose owner is not among the live ids are deleted with the reason
            // DeletedUser.
            if (!liveUserIds.Contains(timeline.OwnerId))
                await DeleteTimelineAsync(timeline.TimelineKey, "DeletedUser", cancellationToken: cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task TransferTimelinesAsync(int discardedUserId, int newUserId, CancellationToken cancellationToken)
    {
        foreach (var timeline in await GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        {
            if (timeline.OwnerId != discardedUserId) continue;
            // Changes the loaded object and saves it back under the same key.
            timeline.OwnerId = newUserId;
            await SaveTimelineAsync(timeline, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// This method and the next differ only in the reason they log.
    /// </summary>
    public Task DeleteManicTimeUserTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        DeleteTimelineAsync(timelineKey, "DeleteManicTimeUser", cancellationToken: cancellationToken);

    public Task DeleteWindowsUserTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        DeleteTimelineAsync(timelineKey, "DeleteWindowsUser", cancellationToken: cancellationToken);
}
