/*
 * Removes a user's traces from shared data: their custom work-time entries in the app settings and
 * every timeline that is private to them. The settings change goes through an updater that is
 * disposed when the method ends and commits only when something was removed.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task ClearSystemDataAsync(int userId, CancellationToken cancellationToken = default)
    {
        var appSettings = _globalAppSettings.GetSnapshot();
        IGlobalAppSettingsUpdater updater;
        // With OpenID Connect and multitenancy both on, GetUpdaterAsync is used; every other setup
        // edits the global scope. Getting the updater does not observe the caller's token; only
        // the commit does.
        if (appSettings.AuthenticationType() == "OpenIdConnect" && appSettings.MultitenancyEnabled())
        {
            updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
        }
        else
        {
            updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        }

        using var globalAppSettings = updater;

        // Delete custom days from custom worktime settings related to this user
        var customWorkTimeSettings = globalAppSettings.GetWorkTimeCustomWorkTime();
        var toRemove = customWorkTimeSettings.Where(x => x.OwnerId == userId).ToArray();
        // If the user owns no entries, nothing is written.
        if (toRemove.Any())
        {
            customWorkTimeSettings.RemoveRange(toRemove);
            globalAppSettings.SetWorkTimeCustomWorkTime(customWorkTimeSettings);
            await globalAppSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task DeletePrivateTimelinesAsync(int userId, CancellationToken cancellationToken = default)
    {
        // Remove all private user timelines
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        // Private timelines are deleted one at a time with reason "DeleteUser"; a failure partway
        // stops the loop and leaves the remaining timelines in place.
        var privateTimelines = timelines.Where(t => t.IsPrivateUserTimeline(userId));
        foreach (var privateTimeline in privateTimelines)
        {
            await _timelineService.DeleteTimelineAsync(privateTimeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken).ConfigureAwait(false);
        }
    }

}
