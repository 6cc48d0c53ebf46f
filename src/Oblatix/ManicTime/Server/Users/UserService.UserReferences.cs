/*
 * Deletes a server user together with their data across the server: timelines, server roles, leave
 * records, notifications, annual leaves, team memberships, custom work time settings, screenshots,
 * user-scoped global settings and assignments. The user record itself is deleted last. The first
 * group of deletions runs inside a user context scope built for this user. That scope is disposed
 * before team cleanup, so the later steps run outside it. With multitenancy enabled, tenant-wide
 * leave types, tag combination lists and every assignment are also removed inside the scope.
 */
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
  /// <summary>
  /// Every step is awaited in turn. If any step throws, the user record stays in place while the
  /// steps before it have already deleted their data.
  /// </summary>
  public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
  {
    // Puhastab kasutaja kõik seosed süsteemis.
    using (Profiler.Task("UserService.RemoveAllUserReferences"))
    {
      // The context pairs the user with an unset authorization token and the user's own settings
      // scope.
      using (_userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
      {
        // Kustutab kasutaja ajatelgede andmed.
        await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);


        // Eemaldab kasutaja kõigist serveri rollidest.
        await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);


        // Kustutab kasutaja puhkuseinfo.
        await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);


        // Kustutab kasutaja teated.
        await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);


        // Kustutab kasutaja aastapuhkused.
        AnnualLeave[] annualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where((AnnualLeave it) => it.User.UserId == user.UserId).ToArray();
        // All annual leaves are loaded and then filtered in memory by user id. If nothing matches,
        // no deletes run.
        foreach (AnnualLeave annualLeave in annualLeaves)
        {
          // Each delete is passed CancellationToken.None, so the caller's token does not reach
          // these deletes.
          await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
        }
        // Under multitenancy the user is the whole tenant, so the tenant's data goes with it.
        if (_multitenancySettings.Enabled)
        {
          // Eemaldab kõik puhkusetüübid.
          await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);


          // Eemaldab kõik sildikombinatsioonide loendid.
          await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);


          // Eemaldab kõik ülesannete määramised.
          using (AssignmentUpdater assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
          {
            // This deletes every assignment, not only this user's. The deletion is staged on the
            // updater and then committed.
            assignmentUpdater.DeleteAll();
            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
          }
        }
      }


      // Eemaldab kasutaja kõigist meeskondadest, mille liige ta on.
      Team[] teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
      foreach (Team team in teams)
      {
        // Only teams that contain the user are saved, so other teams are not rewritten.
        if (team.Members.Any((TeamMember m) => m.User.UserId == user.UserId))
        {
          // The team returned by RemoveMember is the one that gets saved.
          await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
        }
      }


      // Kustutab kasutaja kohandatud tööaja seaded.
      await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);


      // Kustutab kasutajaga seotud ekraanipilte.
      await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync($"{user.UserId}", cancellationToken).ConfigureAwait(false);

      // Eemaldab kasutaja globaalsed seaded ja siis kogub e-posti aruannete prügi
      using (IGlobalAppSettingsUpdater updater = await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", $"{user.UserId}") }, null, cancellationToken).ConfigureAwait(false))
      {
        // The updater is opened for the User scope keyed by this user id. Every root key in that
        // scope is deleted.
        foreach (var key in updater.GetAllRootKeys())
        {
          updater.Delete(key);
        }
        // Email report garbage for this user is collected on the same updater, so it is committed
        // together with the key deletions.
        updater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
      }

      // Eemaldab kasutajaga seotud ülesannete määramised.
      if (!_multitenancySettings.Enabled)
      {
        // This path runs only without multitenancy, and it removes just this user's assignments.
        using (AssignmentUpdater assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
        {
          assignmentUpdater.DeleteRange((Assignment it) => it.UserId == user.UserId);
          await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
      }


      // Eemaldab kasutaja andmebaasist.
      await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
  }
}
