using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTagTimelineService(ITimelineService timelineService)
{
    /// <summary>The user's tag timeline kept on the server itself (no device), if there is one.</summary>
    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
    {
        var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        return timelines.FirstOrDefault(a => a.OwnerId == ownerId && a.DeviceName == null && a.Schema.Type == TimelineType.Tags);
    }
}
