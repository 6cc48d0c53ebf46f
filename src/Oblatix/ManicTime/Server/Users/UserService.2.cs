using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        mtdbEntities entity = new mtdbEntities();
        List<User> userList = new List<User>(query_users(cancellationToken));
        // An unknown or null user key fails here with the resource error. A null key is matched as
        // an empty string.
        int num = userList.ContainsUserKey(manicTimeUser.UserKey ?? "") ? 1 : 0;
        if (num == 0)
            throw ManicTimeException.CreateStaticResourceException("SR_api_1044", nameof(manicTimeUser));
        // The loaded users are joined with MANICTIME_USER on USER_ID so their ManicTime fields can
        // be changed through this context.
        entity.OuterJoin<User>(userList.AsQueryable(), "MANICTIME_USER", "USER_ID");
        User? user = userList.Find(u => u.UserKey == manicTimeUser.UserKey);
        if (user == null)
            throw new ManicTimeException("SR_api_1044");
        // The new token and its time are stored together. RemoveAllExpiredPasswordResetsAsync
        // measures the two-hour expiry from this time.
        user.Token = manicTimeUser.TokenManager.Token;
        user.TokenTime = new DateTime?(DateTime.Now);
        user.UserUpdated = DateTime.Now;
        await entity.SaveChangesAsync();
        return user.ToServerUser();
    }

    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        mtdbEntities entity = new mtdbEntities();
        List<User> userList = new List<User>(query_users(cancellationToken));
        int num = userList.ContainsUserKey(manicTimeUser.UserKey ?? "") ? 1 : 0;
        if (num == 0)
            throw ManicTimeException.CreateStaticResourceException("SR_api_1185", nameof(manicTimeUser));
        entity.OuterJoin<User>(userList.AsQueryable(), "MANICTIME_USER", "USER_ID");
        User? user = userList.Find(u => u.UserKey == manicTimeUser.UserKey);
        if (user == null)
            throw new ManicTimeException("SR_api_1185");
        // A hard reset revokes the account and changes its user key. It also clears the reset
        // secret and the token, so earlier reset links and tokens no longer match.
        user.Revoked = true;
        user.UpdateUserKey();
        user.PasswordResetSecret = null;
        user.Token = null;
        user.UserUpdated = DateTime.Now;
        await entity.SaveChangesAsync();
        return user.ToServerUser();
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        mtdbEntities entity = new mtdbEntities();
        List<User> userList = new List<User>(query_users(cancellationToken));
        bool flag = userList.ContainsUserId(userId);
        if (!flag)
            throw ManicTimeException.CreateStaticResourceException("SR_api_1042", nameof(userId));
        entity.OuterJoin<User>(userList.AsQueryable(), "MANICTIME_USER", "USER_ID");
        User? user = userList.Find(u => u.UserId == userId);
        if (user == null)
            throw new ManicTimeException("SR_api_1042");
        user.EMail = email;
        user.UserUpdated = DateTime.Now;
        await entity.SaveChangesAsync();
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        mtdbEntities mtdbEntities = new mtdbEntities();
        DateTime startDate = DateTime.Now.AddYears(-10);
        DateTime dateTime = DateTime.Now;
        // Only user type 0 tokens set within the last ten years are cleared. A token counts as
        // expired two hours after TokenTime, so one issued at 09:00 is removed by any run after
        // 11:00.
        foreach (var item in await mtdbEntities.USER.Where(u => u.UserType == 0 && u.TokenTime.HasValue && u.TokenTime.Value >= startDate && u.TokenTime.Value.AddHours(2.0) < dateTime).Select(u => new
        {
            User = u,
            ConfigurationGenerationKey = u.USER_CONFIGURATION_GENERATION_KEY,
            Settings = u.MANICTIME_USER.MANICTIME_USER_SETTINGS
        }).ToArrayAsync(cancellationToken))
        {
            // Touching the generation key and zeroing the settings version makes the changed
            // configuration count as new. Token and TokenTime are cleared together so no token is
            // left without a time.
            item.ConfigurationGenerationKey.UpdatedDate = DateTime.Now;
            item.Settings.Version = 0L;
            item.User.Token = null;
            item.User.TokenTime = new DateTime?();
        }
        await mtdbEntities.SaveChangesAsync();
    }

    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        mtdbEntities mtdbEntities = new mtdbEntities();
        List<User> list1 = new List<User>(query_users(cancellationToken));
        int num = list1.ContainsUserId(userId) ? 1 : 0;
        if (num == 0)
            throw ManicTimeException.CreateStaticResourceException("SR_api_1043", nameof(userId));
        mtdbEntities.OuterJoin<User>(list1.AsQueryable(), "MANICTIME_USER", "USER_ID");
        User? user = list1.Find(u => u.UserId == userId);
        if (user == null)
            throw new ManicTimeException("SR_api_1043");
        // A null mailError is stored as given.
        user.MailError = mailError;
        await mtdbEntities.SaveChangesAsync();
    }

    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // The directory scheme used for the e-mail lookups depends on whether Skype integration is
        // configured.
        string scheme = this.ScriptRunner.HasConfiguredSkypeIntegration ? "LDAP://" : "WinNT://";
        await this.SaveChangesWithRetryAsync(delegate
        {
            // A null or non-empty domain name binds to that domain. Only an empty string falls
            // back to the local machine's accounts.
            using (PrincipalContext context = user.DomainName == null || user.DomainName != "" ? new PrincipalContext(ContextType.Domain, user.DomainName) : new PrincipalContext(ContextType.Machine))
            {
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(context, user.Username))
                {
                    // An account not found in the directory leaves the stored user unchanged.
                    if (userPrincipal == null)
                        return;
                    string str1 = userPrincipal.DisplayName;
                    string userPrincipalName = userPrincipal.UserPrincipalName;
                    string str2 = userPrincipal.EmailAddress;
                    // The e-mail is looked up in two stages: first from the principal via the
                    // scheme, then built from the principal if still empty.
                    if (str2 == null || str2 == "")
                        str2 = this.GetEmailAddressFromUserPrincipal(userPrincipal, scheme);
                    // A display name is built from the stored username and names only when the
                    // directory gives none.
                    if (string.IsNullOrEmpty(str1))
                        str1 = this.ConstructDisplayNameFromUserDetails(user.Username, user.FirstName, user.LastName);
                    if (string.IsNullOrEmpty(str2))
                        str2 = this.ConstructMailFromUserPrinicipal(userPrincipal, scheme);
                    // Each field is written only when it is non-empty and differs from the stored
                    // value, so repeated syncs cause no writes.
                    if (!string.IsNullOrEmpty(str1))
                    {
                        if (str1 != user.DisplayName)
                            this.Mtdb.SetUserDisplayName(user.UserId, str1);
                    }
                    // The user principal name, not the directory e-mail, is written as the primary
                    // e-mail. The directory address goes to EMail2.
                    if (!string.IsNullOrEmpty(userPrincipalName))
                    {
                        if (userPrincipalName != user.EMail)
                            this.Mtdb.SetUserEmail(user.UserId, userPrincipalName);
                    }
                    if (string.IsNullOrEmpty(str2))
                        return;
                    if (str2 != user.EMail2)
                        this.Mtdb.SetUserEmail2(user.UserId, str2);
                }
            }
        }, cancellationToken);
    }

    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        mtdbEntities mtdbEntities = new mtdbEntities();
        // Each table is loaded in full and filtered in memory by owner or user id. Nothing is
        // saved until the single SaveChangesAsync at the end.
        mtdbEntities.CustomProjectsSettings.RemoveRange((await mtdbEntities.CustomProjectsSettings.ToListAsync(cancellationToken)).Where(s => s.OwnerId == user.UserId));
        mtdbEntities.CustomCategoriesSettings.RemoveRange((await mtdbEntities.CustomCategoriesSettings.ToListAsync(cancellationToken)).Where(s => s.OwnerId == user.UserId));
        mtdbEntities.AssignmentsSettings.RemoveRange((await mtdbEntities.AssignmentsSettings.ToListAsync(cancellationToken)).Where(s => s.UserId == user.UserId));
        mtdbEntities.LocalTimeSettings.RemoveRange((await mtdbEntities.LocalTimeSettings.ToListAsync(cancellationToken)).Where(s => s.UserId == user.UserId));
        mtdbEntities.RemoteTimeSettings.RemoveRange((await mtdbEntities.RemoteTimeSettings.ToListAsync(cancellationToken)).Where(s => s.UserId == user.UserId));
        mtdbEntities.GeneralSettings.RemoveRange((await mtdbEntities.GeneralSettings.ToListAsync(cancellationToken)).Where(s => s.UserId == user.UserId));
        List<(int, ServerUser)> valueTupleList = new List<(int, ServerUser)>();
        valueTupleList.Add((user.UserId, user));
        // Cached custom work times are dropped first, keyed by their start times, before their
        // rows are removed. An empty list skips the cache call.
        foreach (var tuple in await this._customWorkTimeSettingsService.GetCustomWorkTimeSettingsAsync(valueTupleList, cancellationToken))
        {
            List<DateTime> list = tuple.Settings.WorkTimes.Select(x => x.StartTime).ToList();
            if (list.Any())
                await this._customWorkTimeSettingsService.RemoveCustomWorkTimesFromCache(user.UserId, list, cancellationToken);
        }
        IEnumerable<CustomWorkTimeSetting> source = (await mtdbEntities.CustomWorkTimeSettings.ToListAsync(cancellationToken)).Where(s => s.OwnerId == user.UserId);
        // Work-time rows under each custom work-time setting are removed together with their
        // parent setting.
        mtdbEntities.CustomWorkTimeSettingsWorkTimes.RemoveRange(source.SelectMany(i => i.CustomWorkTimeWorkTimeSettings));
        mtdbEntities.CustomWorkTimeSettings.RemoveRange(source);
        mtdbEntities.SynchronizationSettings.RemoveRange((await mtdbEntities.SynchronizationSettings.ToListAsync(cancellationToken)).Where(s => s.UserId == user.UserId));
        mtdbEntities.TagsSettings.RemoveRange((await mtdbEntities.TagsSettings.ToListAsync(cancellationToken)).Where(s => s.OwnerId == user.UserId));
        mtdbEntities.ProductivityProfileSettings.RemoveRange((await mtdbEntities.ProductivityProfileSettings.ToListAsync(cancellationToken)).Where(s => s.OwnerId == user.UserId));
        IEnumerable<ClientSettingsEntry> source1 = (await mtdbEntities.ClientSettings.ToListAsync(cancellationToken)).Where(s => s.UserId == user.UserId);
        // Rules are removed together with the client settings that own them.
        mtdbEntities.ClientSettingsRules.RemoveRange(source1.SelectMany(r => r.ClientSettingsRules));
        mtdbEntities.ClientSettings.RemoveRange(source1);
        await mtdbEntities.SaveChangesAsync(cancellationToken);
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        foreach (var existingSetting in await this._customWorkTimeSettingsService.GetCustomWorkTimeSettingsAsync(new List<(int, ServerUser)>()
        {
            (userId, null)
        }, cancellationToken))
            await this._customWorkTimeSettingsService.DeleteCustomWorkTimeSettings(userId, existingSetting.Settings.WorkTimes.Select(x => x.StartTime).ToList());
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        mtdbEntities mtdbEntities = new mtdbEntities();
        mtdbEntities.TIMELINE_CACHE.RemoveRange(mtdbEntities.TIMELINE_CACHE.Where(t => t.TIMELINE_USER.USER_ID == userId));
        mtdbEntities.TIMELINE_CACHE_INVALIDATION.RemoveRange(mtdbEntities.TIMELINE_CACHE_INVALIDATION.Where(t => t.TIMELINE_USER.USER_ID == userId));
        // These rows are kept in a list so the end-of-unfinished-activity rows that refer to them
        // can be matched below.
        List<TIMELINE_CLIENT_TIME_UPDATE> list = (await mtdbEntities.TIMELINE_CLIENT_TIME_UPDATES.ToListAsync(cancellationToken)).Where(t => t.TIMELINE_USER.USER_ID == userId).ToList();
        mtdbEntities.TIMELINE_CLIENT_TIME_UPDATES.RemoveRange(list);
        // Activity ends are matched against the update rows loaded above, before either is saved
        // as removed.
        mtdbEntities.TIMELINE_END_OF_UNFINISHED_ACTIVITY.RemoveRange(mtdbEntities.TIMELINE_END_OF_UNFINISHED_ACTIVITY.Where(a => list.Contains(a.TIMELINE_CLIENT_TIME_UPDATE)));
        mtdbEntities.TIMELINE_SHELL_CHANGES.RemoveRange((await mtdbEntities.TIMELINE_SHELL_CHANGES.ToListAsync(cancellationToken)).Where(t => t.TIMELINE_USER.USER_ID == userId));
        // Timeline users go last, after every cache, update and shell-change row that refers to
        // them.
        mtdbEntities.TIMELINE_USERS.RemoveRange(mtdbEntities.TIMELINE_USERS.Where(t => t.USER_ID == userId));
        await mtdbEntities.SaveChangesAsync();
    }

    public IUserSource CreateUserSource(
        string username,
        string? displayName = null,
        string? password = null,
        string? token = null,
        string? cookieSecret = null,
        string? lockSecret = null,
        string? passwordResetSecret = null)
    {
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        User deactivatedUserProfile = new mtdbEntities().DeactivateUser(serverUser.UserId);
        ServerUser deactivatedUser = deactivatedUserProfile.ToServerUser();
        // The returned user is marked Deactivated here in addition to the change DeactivateUser
        // makes to the stored record.
        deactivatedUser.DeletionState = UserDeletionState.Deactivated;
        return deactivatedUser;
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default (CancellationToken))
    {
        LicenseCapabilities capabilities = await this._licenseDependencies.Provider.GetLicenseCapabilities(cancellationToken);
        // Without a MaximumUsers limit, any number of users is allowed.
        int? maximumUsers = capabilities.MaximumUsers;
        if (!maximumUsers.HasValue)
            return true;
        mtdbEntities mtdbEntities = new mtdbEntities();
        // Only non-deleted users of type 0 take a seat. The check is strict, so with a limit of 10
        // the answer is true only while 9 or fewer are counted.
        int count = await mtdbEntities.BaseUsers.Where(searchedUser => !searchedUser.Deleted && searchedUser.UserType == 0).CountAsync(cancellationToken);
        return count < maximumUsers.Value;
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users,
        int currentUserId,
        CancellationToken cancellationToken = default (CancellationToken))
    {
        // The result has one entry per user id. A duplicate id in users makes ToDictionary throw.
        return users.ToDictionary<ServerUser, int, IReadOnlySet<ServerUserOperation>>(user => user.UserId, user => this.GetAllowedOperations(user, currentUserId));
    }

    public async Task<bool> CheckAllowedOperationsAsync(
        ServerUser user,
        int currentUserId,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default (CancellationToken))
    {
        // Disabled and IsLastAdmin are never accepted as requested operations, even when the
        // allowed set contains them.
        return !serverUserOperation.HasFlag(ServerUserOperation.Disabled) && !serverUserOperation.HasFlag(ServerUserOperation.IsLastAdmin) && this.GetAllowedOperations(user, currentUserId).Contains(serverUserOperation);
    }
}
