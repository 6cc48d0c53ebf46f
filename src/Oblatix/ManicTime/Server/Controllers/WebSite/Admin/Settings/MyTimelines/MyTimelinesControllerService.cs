/*
 * Merges a user's timeline into that user's server tag timeline and then deletes the source. The
 * caller needs the EditTimelines permission; the source is looked up by key, its owner's server
 * tag timeline is found, and merging a timeline into itself is rejected. Tags are imported under
 * an update lock on the target timeline, and that lock is released before the source is locked and
 * deleted, so the two locks are never held at the same time. The accompanying Autofac module
 * registers the service once per lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService(
    ITimelineService timelineService,
    ServerTagTimelineService serverTagTimelineService,
    TagImportService tagImportService,
    TimelineLockService timelineLockService,
    IAuthorizationTokenAccessor authorizationTokenAccessor)
{
    private readonly ITimelineService _timelineService = timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService = serverTagTimelineService;
    private readonly TagImportService _tagImportService = tagImportService;
    private readonly TimelineLockService _timelineLockService = timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;

    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Security.Operation.EditTimelines);

        var sourceTimeline = await _timelineService
            .GetTimelineAsync(sourceTimelineKey, CancellationToken.None)
            .ConfigureAwait(false);

        if (sourceTimeline == null)
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

        var serverTagTimeline = await _serverTagTimelineService
            .GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken)
            .ConfigureAwait(false);

        if (serverTagTimeline == null)
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

        // Without this check, the server tag timeline could be passed as the source, importing
        // into itself and then being deleted.
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            throw new OperationValidationException("Cannot merge same timeline!");

        // Each lock is requested with a ten-second timeout and is held only for the span of its
        // using block.
        using (await _timelineLockService
                   .LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
                   .ConfigureAwait(false))
        {
            await _tagImportService
                .ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Automatic, cancellationToken)
                .ConfigureAwait(false);
        }

        using (await _timelineLockService
                   .LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
                   .ConfigureAwait(false))
        {
            // If the import throws, the method leaves before reaching this point, so the source
            // timeline is kept; the deletion records the reason text given here.
            await _timelineService
                .DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}


public class MyTimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder
            .RegisterType<MyTimelinesControllerService>()
            .InstancePerLifetimeScope();
    }
}
