/*
 * Builds a text message for an exception thrown while working on a timeline.
 * CreateTimelineErrorMessageAsync first asks GetTimelineDebugStateAsync for the timeline's owner
 * and device details. If that lookup yields nothing, it falls back to the bare timeline key.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public class ErrorHelper
{
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;

    public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
    {
        _timelineService = timelineService;
        _userDatabase = userDatabase;
    }

    public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
    {
        var timelineDebugState = await GetTimelineDebugStateAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        if (timelineDebugState == null)
        {
            return $"Error on timeline {timelineKey}. {ex}";
        }
        else
        {
            return $"Error on timeline {timelineDebugState.Item1}, {timelineDebugState.Item2}, {timelineDebugState.Item3}, {timelineDebugState.Item4}. {ex}";
        }
    }

    /// <summary>
    /// Returns null when the timeline is not found or when any step throws; the exception is
    /// logged, so building an error message never raises a second error. The tuple holds key, owner
    /// display name, device display name and schema type name, in that order.
    /// </summary>
    private async Task<Tuple<string, string, string, string>> GetTimelineDebugStateAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timeline == null)
                return null;

            var users = await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false);
            // No matching user gives an empty display name. More than one match makes
            // SingleOrDefault throw, which the catch turns into null.
            var user = users.SingleOrDefault();
            return Tuple.Create(timelineKey, user == null ? "" : user.DisplayName, timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }
    }
}
