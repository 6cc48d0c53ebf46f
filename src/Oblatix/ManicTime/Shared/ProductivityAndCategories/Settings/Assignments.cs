/*
 * Keeps user-to-timeline assignments as one list stored under a single key in the JSON store. Each
 * updater loads the whole list when created, changes it only in memory, and writes the whole list
 * back on CommitAsync. Disposing without committing drops the changes, and each commit replaces
 * what is stored with that updater's list.
 */
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>A timeline assigned to a user.</summary>
public record Assignment(int UserId, string TimelineKey);

/// <summary>Changes the assignments, kept as one list, and writes them on commit.</summary>
public sealed class AssignmentUpdater(JsonStore store) : IDisposable
{
    internal const string Table = "Assignments";
    private const string Id = "All";

    private readonly List<Assignment> _assignments = store.Get<List<Assignment>>(Table, Id) ?? [];

    public IReadOnlyList<Assignment> Assignments => _assignments;

    public void Add(Assignment assignment) => _assignments.Add(assignment);

    public void DeleteAll() => _assignments.Clear();

    public void DeleteRange(Func<Assignment, bool> predicate) => _assignments.RemoveAll(a => predicate(a));

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        store.Put(Table, Id, _assignments);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }
}

public class AssignmentUpdaterFactory(JsonStore store)
{
    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) => Task.FromResult(new AssignmentUpdater(store));
}

public static class AssignmentUpdaterExtensions
{
    /// <summary>The new user gets the old user's timeline assignments (of timelines that still exist).</summary>
    public static async Task SynchronizeTimelinesToNewUser(CancellationToken cancellationToken, ITimelineService timelineService,
        AssignmentUpdaterFactory assignmentUpdaterFactory, int oldUserId, int newUserId)
    {
        var timelineKeys = (await timelineService.GetTimelinesAsync(cancellationToken)).Select(a => a.TimelineKey).ToHashSet();
        using var updater = await assignmentUpdaterFactory.CreateAsync(cancellationToken);
        // ToArray copies the matches first, because Add changes the list being enumerated and
        // would otherwise make the loop throw.
        foreach (var assignment in updater.Assignments.Where(a => a.UserId == oldUserId && timelineKeys.Contains(a.TimelineKey)).ToArray())
        {
            // Record equality skips pairs the new user already has: with old user 3 on "A", "B"
            // and a deleted "C", and user 7 already on "A", only (7, "B") is added, and user 3
            // keeps its assignments.
            if (!updater.Assignments.Contains(assignment with { UserId = newUserId }))
                updater.Add(assignment with { UserId = newUserId });
        }
        await updater.CommitAsync(cancellationToken);
    }
}
