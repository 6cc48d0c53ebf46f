/*
 * Manages server user records and the data tied to them. Deleting a user also clears role
 * assignments, leave assignments and timelines, each stage committed on its own. On Windows, login
 * details are refreshed and duplicate usernames renamed from Active Directory. User lookup has a
 * fallback for a known user arriving under a new GUID: it creates a new record and moves the old
 * user's timelines and leave over. Password reset stores an encrypted token and mails a link
 * rendered from an MJML/Razor template. Most database steps are followed by
 * TransactionContext.CommitAsync, so earlier stages stay stored when a later one fails.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users.MailTemplates;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.Helpers;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Infra;
using Mjml.Net;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Resolved from the service provider in the constructor rather than taken as a constructor
    /// parameter, and used only to read the licensee name for the reset mail.
    /// </summary>
    private readonly LicenseStatusProvider _licenseReader;

    /// <summary>
    /// This implementation always reports that users can be edited.
    /// </summary>
    public bool CanEditUsers => true;

    /// <summary>
    /// A single lock object for this service instance; every GetOrCreateUserAsync call runs its
    /// body through it.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

    public UserService(
        IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider,
        ITimelineRepository timelineRepository,
        CustomWorkTimeSettingsService customWorkTimeSettingsService
    )
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        _timelineRepository = timelineRepository;
        _customWorkTimeSettingsService = customWorkTimeSettingsService;

        // GetRequiredService throws when the provider has no LicenseStatusProvider registered, so
        // construction fails rather than leaving the field null.
        _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // The user row is deleted and committed before any cleanup, so the user stays deleted even
        // if a later stage throws.
        await _userDatabase.DeleteAsync(userId, cancellationToken);
        await TransactionContext.CommitAsync(cancellationToken: cancellationToken);

        // Each cleanup stage commits before the next starts, so a rollback in the catch undoes
        // only the stage that failed; earlier stages remain stored. The role and leave stages
        // clear assignments of every deleted user, not only userId, while the timeline stage
        // deletes only this user's timelines.
        try
        {
            await _serverRoleDatabase.RemoveAssignmentsForDeletedUsersAsync(cancellationToken);
            await TransactionContext.CommitAsync(cancellationToken: cancellationToken);

            await _leaveService.RemoveAssignmentsForDeletedUsersAsync(cancellationToken);
            await TransactionContext.CommitAsync(cancellationToken: cancellationToken);

            await _timelineService.DeleteUserTimelinesAsync(userId, cancellationToken);
            await TransactionContext.CommitAsync(cancellationToken: cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception,
                "Error occurred while removing user '{@UserId}' references after user was deleted",
                userId);

            await TransactionContext.RollbackAsync(errorMessage: "Error while removing user references after deletion!",
                excludePii: false,
                cancellationToken: cancellationToken);

            // Rethrown after the rollback so the caller still sees the failure.
            throw;
        }
    }

    /// <summary>
    /// Runs the same three stages as the cleanup in DeleteAsync, committing after each, but its
    /// timeline stage covers every deleted user instead of one id. On failure it logs, rolls back
    /// the uncommitted stage and rethrows.
    /// </summary>
    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _serverRoleDatabase.RemoveAssignmentsForDeletedUsersAsync(cancellationToken);
            await TransactionContext.CommitAsync(cancellationToken: cancellationToken);

            await _leaveService.RemoveAssignmentsForDeletedUsersAsync(cancellationToken);
            await TransactionContext.CommitAsync(cancellationToken: cancellationToken);

            await _timelineService.DeleteTimelinesOfDeletedUsersAsync(cancellationToken);
            await TransactionContext.CommitAsync(cancellationToken: cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error occurred while removing all deleted users' references");

            await TransactionContext.RollbackAsync(errorMessage: "Error while removing deleted user references!",
                excludePii: false,
                cancellationToken: cancellationToken);

            throw;
        }
    }

    /// <summary>
    /// Does nothing when no directory searcher is available, and skips users the directory lookup
    /// cannot find. Nothing is committed here; the updates stay in the current transaction context
    /// for the caller to commit.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        var directorySearcher = _windowsUserFinder.GetDirectorySearcher();

        if (directorySearcher == null)
        {
            return;
        }

        foreach (var user in users)
        {
            var directoryUser = await _windowsUserFinder.FindAsync(directorySearcher, user, cancellationToken);

            if (directoryUser == null)
            {
                continue;
            }

            await _userDatabase.UpdateFromActiveDirectoryAsync(directoryUser, cancellationToken);

            // Logged in both modes: the normal message and the PII message both carry the
            // directory username, the latter written with excludePii false.
            await _logger.LogInBothPiiAndNonPiiModeAsync(
                normalLogLevelIssue: null,
                normalLogLevelMessage: $"Successfully updated user login details '{directoryUser.Username}' from " +
                                       "Active Directory!",
                task: async () =>
                {
                    await _logger.LogInformationAsync(message: $"Successfully updated user login details " +
                                                               $"{directoryUser.Username} from Active Directory!",
                        excludePii: false);
                });
        }
    }

    /// <summary>
    /// Compares active, non-deleted users with the users read from Active Directory and renames
    /// those whose usernames collide, when the renamer can produce a new name.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var directorySearcher = _windowsUserFinder.GetDirectorySearcher();

        if (directorySearcher == null)
        {
            return;
        }

        // Both lists are read up front, so every rename decision below works on this one snapshot.
        var usersFromActiveDirectory = await _windowsUserFinder.FindAllUsersAsync(directorySearcher, cancellationToken);
        var usersFromManicTime = await _userDatabase.GetAllAsync(new ServerUserFilter
        {
            ExcludeDeleted = true,
            ExcludeInactive = true
        }, cancellationToken);

        // Groups by exact username with the default string comparer, which is case-sensitive, and
        // keeps every member of each group of two or more. For example, users "jdoe", "jdoe" and
        // "asmith" give both "jdoe" records and not "asmith"; "jdoe" and "JDoe" would not be
        // grouped.
        var duplicateUsernames = usersFromManicTime
            .GroupBy(x => x.Username)
            .Where(y => y.Count() > 1)
            .SelectMany(x => x)
            .ToArray();

        var renamer = new DuplicateUsernameRenamer();

        var userCreateAndUpdateRequests = new List<UserLoginCreateAndUpdateRequest>();

        foreach (var duplicateUser in duplicateUsernames)
        {
            // The renamer decides from the directory data whether a user gets a new name; users it
            // cannot rename keep their name and are skipped.
            if (!renamer.TryRenameUsernameFromActiveDirectory(duplicateUser, usersFromActiveDirectory,
                    out var newUsername))
            {
                continue;
            }

            // The request starts from the user's existing login data, so only the username
            // changes.
            userCreateAndUpdateRequests.Add(new UserLoginCreateAndUpdateRequest(duplicateUser.ToUserLogin())
            {
                Username = newUsername
            });
        }

        foreach (var createAndUpdateRequest in userCreateAndUpdateRequests)
        {
            // Requests are saved one by one; a failure part-way leaves the earlier ones in the
            // uncommitted transaction.
            await _userDatabase.AddOrUpdateBatchAsync(createAndUpdateRequest, cancellationToken);
        }

        // A single commit covers every rename, and it runs even when no rename request was built.
        await TransactionContext.CommitAsync(cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Runs GetOrCreateUserAsync for each source and waits for all of them. If any result is
    /// Failed, the first failed one in source order is thrown as a ProMTException with its
    /// exception and status. Otherwise null users are dropped, so the array can be shorter than the
    /// source list.
    /// </summary>
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources,
        CancellationToken cancellationToken)
    {
        // Select is lazy; Task.WhenAll enumerates it and starts every call, and all calls share
        // _getOrCreateUserLock.
        var tasks = userSources.Select(userSource => GetOrCreateUserAsync(userSource, cancellationToken));

        var users = await Task.WhenAll(tasks);

        var failedResult = users.FirstOrDefault(x => x.Status == ResultStatus.Failed);

        if (failedResult != null)
        {
            throw new ProMTException(failedResult.Exception, failedResult.Status);
        }

        return users.Select(x => x.User).ExceptNull().ToArray();
    }

    /// <summary>
    /// Looks the source up directly; only when that finds nothing does it search for the same user
    /// under another GUID. With no such match it returns Success with the direct result, which may
    /// be null. With a match, the old user's leave and timelines move to the new record and the
    /// user is read again. A failure in that move is logged and returned as a failed result instead
    /// of thrown.
    /// </summary>
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource,
        CancellationToken cancellationToken)
        => await _getOrCreateUserLock.ExecuteAsync(async delegate
        {
            var user = await _userDatabase.FindAsync(userSource, cancellationToken);

            var sameUserWithDifferentGuid = user == null
                ? await FindMatchingUserAnotherGuid(userSource, cancellationToken)
                : null;

            if (sameUserWithDifferentGuid == null)
            {
                return Success(user);
            }

            try
            {
                // userSource.UserId was just set by FindMatchingUserAnotherGuid to the id of the
                // record it added, so timelines move from the old user's id to that new record.
                await LeaveAndTransferTimelines(discardedUserId: sameUserWithDifferentGuid.UserId,
                    newUserId: userSource.UserId, cancellationToken: cancellationToken);
            }
            catch (Exception exception)
            {
                await _logger.LogErrorInBothPiiAndNonPiiModeAsync(
                    normalLogLevelIssue: null,
                    normalLogLevelMessage: $"Error while leaving and transferring timelines for user GUID found " +
                                           $"under different GUID '{userSource.UserModifiableFields.UserGuid}'!",
                    task: async () =>
                    {
                        await _logger.LogErrorAsync(exception, $"Error while leaving and transferring timelines " +
                                                               $"for user with GUID found under different GUID " +
                                                               $"'{userSource.UserModifiableFields.UserGuid}'!",
                            excludePii: false);
                    });

                // Returned as a failed result, not thrown; GetOrCreateUsersAsync turns it into an
                // exception for batch callers.
                return FailedWithError(new ProMTException(exception, "Error while leaving and transferring timelines!"));
            }

            // The first lookup returned null; this one runs after the new record was stored under
            // the source's GUID.
            user = await _userDatabase.FindAsync(userSource, cancellationToken);

            return Success(user);
        }, cancellationToken);

    /// <summary>
    /// Does nothing when both ids are the same. Otherwise it records a leave for the discarded user
    /// and commits, then transfers its timelines and commits again. Because of that order, a failed
    /// transfer still leaves the recorded leave stored.
    /// </summary>
    private async Task LeaveAndTransferTimelines(int discardedUserId, int newUserId, CancellationToken cancellationToken)
    {
        if (discardedUserId == newUserId)
        {
            return;
        }

        // Taken once in UTC and used for both the start and end of the leave, so the leave spans
        // no time.
        var now = _timeProvider.GetUtcNow().DateTime;

        await _leaveService.LeaveAsync(discardedUserId, now, now, null, null, null, null, true, cancellationToken);
        await TransactionContext.CommitAsync(cancellationToken: cancellationToken);

        await _timelineService.TransferTimelinesAsync(discardedUserId: discardedUserId, newUserId: newUserId,
            cancellationToken: cancellationToken);
        await TransactionContext.CommitAsync(cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Returns null when no other matching user exists or when the source carries no GUID.
    /// Otherwise it stores a new user record copied from the old one with the source's GUID and
    /// points userSource.UserId at it. It then synchronizes the old user's timelines to the new
    /// record and returns the old user object with its GUID changed. GetAsync also reaches this
    /// path, but it does not go on to LeaveAndTransferTimelines.
    /// </summary>
    private async Task<ServerUser?> FindMatchingUserAnotherGuid(IUserSource userSource,
        CancellationToken cancellationToken)
    {
        var user = await _userDatabase.FindAnotherAsync(userSource, cancellationToken);

        if (user == null)
        {
            return null;
        }

        var userSourceUserGuid = userSource.UserModifiableFields.UserGuid;

        if (!userSourceUserGuid.HasValue)
        {
            return null;
        }

        // The old user's GUID is changed in memory before anything is stored.
        user.UserGuid = userSourceUserGuid.Value;

        await _logger.LogWarningInBothPiiAndNonPiiModeAsync(
            normalLogLevelIssue: null,
            normalLogLevelMessage: $"User GUID of remote user was changed. Creating the new user object and " +
                                   $"user and moving time " +
                                   $"of the old user with ID {user.UserId}!",
            task: async () =>
            {
                await _logger.LogWarningAsync(message: $"User GUID of remote user id: {userSource.UserId} and " +
                                                       $"name {userSource.UserModifiableFields.Name} was changed. " +
                                                       $"Creating the new user object and " +
                                                       $"user and moving time " +
                                                       $"of the old user with ID {user.UserId} " +
                                                       $"which has the old GUID! " +
                                                       $"Old User username: " +
                                                       $"{user.Username}",
                    excludePii: false);
            });

        // The request is built from the old user after its GUID was overwritten, so its other
        // fields are carried over to the new record.
        var userWithNewGuid = user.ToUserCreateAndUpdateRequest();

        userWithNewGuid.UserGuid = userSourceUserGuid.Value;
        // The new record's username is derived from the new GUID rather than copied from the old
        // user.
        userWithNewGuid.Username = userSourceUserGuid.Value.ToProMTUsername();

        var userCreateAndUpdateResult =
            await _userDatabase.AddOrUpdateBatchAsync(userWithNewGuid, cancellationToken);

        // The source is now the new record's, so its timelines move there from the old user.
        userSource.UserId = userCreateAndUpdateResult.Entity.UserId;

        // The timeline synchronization runs inside a user context scope for the old user's id,
        // moving assignments from that id to the newly created record's id.
        await _userContextScopeFactory.UserContextScopeAsync(user.UserId, cancellationToken, async delegate
        {
            await AssignmentUpdaterExtensions.SynchronizeTimelinesToNewUser(cancellationToken, _timelineService,
                _assignmentUpdaterFactory, user.UserId, userCreateAndUpdateResult.Entity.UserId);
        });

        return user;
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var user = await _userDatabase.FindAsync(userSource, cancellationToken);

        return user ?? await FindMatchingUserAnotherGuid(userSource, cancellationToken);
    }

    /// <summary>
    /// Looks the user up through GetAsync, which can trigger the new-GUID fallback. Built-in users,
    /// users with email notifications disabled and unknown users get no token and no mail; the user
    /// found, or null, is returned unchanged.
    /// </summary>
    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        var serverUser = await GetAsync(manicTimeUser, cancellationToken);

        if (serverUser == null
            || serverUser.IsBuiltIn
            || serverUser.EmailNotificationsDisabled)
        {
            return serverUser;
        }

        // The token is bound to the user id and the user's current PasswordResetStateId, and is
        // given a lifetime of seven days.
        var resetToken = _tokenGenerator.GenerateToken(serverUser.UserId,
            serverUser.PasswordResetStateId,
            TimeSpan.FromDays(7));

        // The token is kept with the user, encrypted, as the reset secret: ResetPasswordAsync accepts
        // it, and the sweep of expired resets clears it.
        serverUser = await _userDatabase.SaveAsync(
            serverUser.ForgetPassword(TripleDesHelper.Encrypt(resetToken), _timeProvider.GetLocalNow().DateTime), cancellationToken);

        // The mail model carries the plain token, since the link and the manual reset code need
        // it; only the encrypted form is saved on the user.
        var user = new MailTemplateDataUser
        {
            DisplayName = serverUser.DisplayName,
            Email = serverUser.Email,
            ResetToken = resetToken,
            Username = serverUser.Username
        };

        // Only the Subject of this DTO is used, when the message is created below.
        var templateDto = new ForgotPasswordMailTemplateDto();

        var templateValues = new MailTemplateDataValues
        {
            User = user,
            ScriptUrl = CrossPlatformConstants.SoftwareSiteUrl
        };

        var supportsUserSettings = _globalAppSettings.Server.HelpAndSupport.IsConfigurationValid();

        // Setting Path replaces the whole path of the application URL. For example, an application
        // URL whose path is /app/ gives a link whose path is just /ChangePassword.
        var uriBuilder = new UriBuilder(serverUser.ApplicationUrl ?? string.Empty)
        {
            Path = "ChangePassword"
        };

        var link = uriBuilder.Uri.AbsoluteUri;

        // Strips every trailing slash, so the template can append "?resetToken=" directly after
        // the link.
        while (link.EndsWith("/"))
        {
            link = link[..^1];
        }

        // Each key becomes a Model member in the Razor template: Values.User, Link, ScriptName,
        // Configuration, LicensedTo, ManicTimeServerVersion and CommonTemplateVariables.
        // LicensedTo is null when Evaluate returns null. ScriptName is the tenant's company name
        // when multitenancy is enabled, otherwise a fixed server name.
        var parameters = new Dictionary<string, object?>
        {
            {"ManicTimeServerVersion", ApplicationVersion.Current.SoftwareVersion},
            {"LicensedTo", _licenseReader.Evaluate()?.LicenseKey.Name},
            {"Values", templateValues},
            {"Link", link},
            {
                "ScriptName",
                _multitenancySettings.Enabled
                    ? _multitenancySettings.CompanyName
                    : "ManicTime Server"
            },
            {"Configuration", _globalAppSettings.Server.HelpAndSupport},
            {"CommonTemplateVariables", new Templates.Models.CommonTemplateVariables(_licenseReader.Evaluate()?.LicenseKey.Name, CrossPlatformConstants.SoftwareSiteUrl)}
        };
        
        // Razor markup for the mail body, spliced into the MJML document below. Being a raw string
        // literal, its quotes and @ expressions need no escaping. The link and the button both
        // append the plain reset token as the resetToken query parameter.
        const string simpleTemplate = """
                                           <mj-section padding="20px 20px 0 20px">
                                             <mj-text>
                                               Hi @(Model.Values.User.DisplayName),<br />
                                               <br />

                                               You or someone else (from device with IP address: @(Model.Values.User.IpAddress)) requested a change of
                                               password for your ManicTime account with the username "@Model.Values.User.Username".

                                               Do note that if you weren't the person who sent this request, you should
                                               safekeep your account information, as the person is still not fully verified.

                                               Either way, we strongly advise you to change it promptly!

                                               If you want to change your password, please follow this
                                               <a href="@Model.Link?resetToken=@(Model.Values.User.ResetToken)">link</a>
                                               and follow the instructions.

                                               If you believe that this request is an error, or you want to leave
                                               your system safe - disregard this email and don't change your password.
                                               If you have any security concerns, or additional questions - please contact your IT administrator or
                                               head of the security department. This link will be invalid after changing
                                               the password or after 2 days. If you want to create a new link if you fail to follow
                                               this one, request the link again using the button on the login page.


                                               Best regards,

                                               @(Model.ScriptName)
                                             </mj-text>
                                           </mj-section>
                                           <mj-section>
                                             <mj-button padding-bottom="20px" href="@Model.Link?resetToken=@(Model.Values.User.ResetToken)">
                                               Reset password
                                             </mj-button>
                                             </mj-section>
                                             <mj-section>
                                             <mj-text>
                                               If you wish to change your password manually, your reset code is @Model.Values.User.ResetToken.
                                             </mj-text>
                                           </mj-section>
                                       """;
        
        // With $$, only {{...}} is interpolated, so the single braces of the Razor @if blocks stay
        // literal and only simpleTemplate is spliced in. The logo and contact sections appear only
        // when the help-and-support configuration allows them, with one row per non-empty contact
        // value. The footer shows the version and ScriptName on one line when ScriptName differs
        // from the common company name. Otherwise it shows the version, plus license text and
        // customer name rows when those values are present.
        var mjmlTemplate = $$"""
                            <mjml>
                              <mj-body>
                                @if (Model.Configuration.IsLogoUrlFound())
                                {
                                  <mj-section padding="20px 20px 0 20px">
                                    <mj-image src="@Model.Configuration.LogoUrl" alt="Company Logo" />
                                  </mj-section>
                                }
                                {{simpleTemplate}}
                                @if (Model.Configuration.CanShowContactInformation())
                                {
                                  <mj-section>
                                    <mj-text>
                                      If you have any IT or security related questions, please contact us:
                                      <table border="0" cellpadding="0" cellspacing="0" role="presentation" width="100%">
                                        @if (!string.IsNullOrEmpty(Model.Configuration.SupportPhoneNumber))
                                        {
                                          <tr>
                                            <td align="left">Phone number: </td>
                                            <td align="right">@Model.Configuration.SupportPhoneNumber</td>
                                          </tr>
                                        }
                                        @if (!string.IsNullOrEmpty(Model.Configuration.SupportWebsite))
                                        {
                                          <tr>
                                            <td align="left">Website: </td>
                                            <td align="right">@Model.Configuration.SupportWebsite</td>
                                          </tr>
                                        }
                                        @if (!string.IsNullOrEmpty(Model.Configuration.SupportEmail))
                                        {
                                          <tr>
                                            <td align="left">Email: </td>
                                            <td align="right">@Model.Configuration.SupportEmail</td>
                                          </tr>
                                        }
                                      </table>
                                    </mj-text>
                                  </mj-section>
                                }
                                <mj-section></mj-section>
                                @if (Model.ScriptName != Model.CommonTemplateVariables.CompanyName)
                                {
                                  <mj-section padding="20px 20px 0 20px">
                                    <mj-text>
                                      <table border="0" cellpadding="0" cellspacing="0" role="presentation" width="100%">
                                        <tr>
                                          <td align="center">
                                            <span style="color:#687a82;font-family:'Open Sans',Helvetica,Arial,sans-serif;font-size:12px;">
                                              ManicTime Version @Model.ManicTimeServerVersion (@Model.ScriptName)
                                            </span>
                                          </td>
                                        </tr>
                                      </table>
                                    </mj-text>
                                  </mj-section>
                                }
                                else
                                {
                                  <mj-section padding="20px 20px 0 20px">
                                    <mj-text>
                                      <table border="0" cellpadding="0" cellspacing="0" role="presentation" width="100%">
                                        <tr>
                                          <td align="center">
                                            <span style="color:#687a82;font-family:'Open Sans',Helvetica,Arial,sans-serif;font-size:12px;">
                                              Product version
                                              @Model.ManicTimeServerVersion
                                            </span>
                                          </td>
                                        </tr>
                                        @if (Model.ScriptName is not null)
                                        {
                                          <tr>
                                            <td align="center">
                                              <span style="color:#687a82;font-family:'Open Sans',Helvetica,Arial,sans-serif;font-size:12px;">
                                                License text: @Model.ScriptName
                                              </span>
                                            </td>
                                          </tr>
                                        }
                                        @if (Model.LicensedTo is not null and not "")
                                        {
                                          <tr>
                                            <td align="center">
                                              <span style="color:#687a82;font-family:'Open Sans',Helvetica,Arial,sans-serif;font-size:12px;">
                                                Customer Name: @Model.LicensedTo
                                              </span>
                                            </td>
                                          </tr>
                                        }
                                      </table>
                                    </mj-text>
                                  </mj-section>
                                }
                              </mj-body>
                            </mjml>
                            """;

        // The message is built from the MJML template, the DTO's subject, the user's email as
        // recipient, a template folder path and the parameter dictionary.
        var mailMessage = RazorTemplateRendererHelper.CreateMessageWithTemplates(mjmlTemplate, templateDto.Subject!, serverUser.Email, ".Templates/Mail/Users",
            parameters);
        
        // The sender is the user's application notifications address; the null-forgiving operator
        // only silences the compiler, and no null check is made here.
        mailMessage.From.Add(serverUser.ApplicationNotificationsFromAddress!);

        // Sent as a one-message batch; ConfigureAwait(false) lets the rest of the method continue
        // without the captured context.
        await _notificationService.SendAsync([mailMessage], cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        // Returns the user as saved with the reset data, not the object first looked up.
        return serverUser;
    }
}
