/*
 * Part of the user service that syncs a user's name and addresses from the Windows account store,
 * removes a user's custom work time settings and timelines, creates local user sources, and
 * answers seat-limit and allowed-operation questions. The directory sync reads the account
 * principal and writes only the fields that differ from the stored user. The permission checks
 * hand off to IsUserOperationAllowedAsync and GetUsersAllowedOperationsAsync, which live in other
 * parts of the class.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // The scheme is not used here; it is handed to the two email helpers, LDAP when Skype
        // integration is configured and WinNT otherwise.
        string scheme = this.SkypeIntegration.HasConfiguredSkypeIntegration ? "LDAP://" : "WinNT://";
        // All directory reads and database writes run inside the delegate given to
        // SaveChangesWithRetryAsync.
        await this.SaveChangesWithRetryAsync(delegate
        {
            // Only an empty domain name selects the local machine store; null or any other value
            // opens a domain context.
            using (PrincipalContext context = user.DomainName == null || user.DomainName != "" ? new PrincipalContext(ContextType.Domain, user.DomainName) : new PrincipalContext(ContextType.Machine))
            {
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(context, user.Username))
                {
                    // An account that cannot be found leaves the stored user unchanged.
                    if (userPrincipal == null)
                        return;
                    string displayName = userPrincipal.DisplayName;
                    string userPrincipalName = userPrincipal.UserPrincipalName;
                    string email = userPrincipal.EmailAddress;
                    // Email falls back in order: the principal's EmailAddress, then
                    // GetEmailAddressFromUserPrincipal, then ConstructMailFromUserPrincipal.
                    if (email == null || email == "")
                        email = this.GetEmailAddressFromUserPrincipal(userPrincipal, scheme);
                    if (string.IsNullOrEmpty(displayName))
                        displayName = this.ConstructDisplayNameFromUserDetails(user.Username, user.FirstName, user.LastName);
                    if (string.IsNullOrEmpty(email))
                        email = this.ConstructMailFromUserPrincipal(userPrincipal, scheme);
                    if (!string.IsNullOrEmpty(displayName))
                    {
                        if (displayName != user.DisplayName)
                            this._userDatabase.SetUserDisplayName(user.UserId, displayName);
                    }
                    // The user principal name is stored as Email, while the resolved mail address
                    // goes to EMail2.
                    if (!string.IsNullOrEmpty(userPrincipalName))
                    {
                        if (userPrincipalName != user.Email)
                            this._userDatabase.SetUserEmail(user.UserId, userPrincipalName);
                    }
                    if (string.IsNullOrEmpty(email))
                        return;
                    if (email != user.EMail2)
                        this._userDatabase.SetUserEmail2(user.UserId, email);
                }
            }
        }, cancellationToken);
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        // Settings are fetched for this single user, paired with a null ServerUser, and each
        // returned set is deleted by the start times of its work times.
        foreach (var existingSetting in await this._customWorkTimeSettingsService.GetCustomWorkTimeSettingsAsync(new List<(int, ServerUser)>()
        {
            (userId, null)
        }, cancellationToken))
            await this._customWorkTimeSettingsService.DeleteCustomWorkTimeSettings(userId, existingSetting.Settings.WorkTimes.Select(x => x.StartTime).ToList());
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        await _timelineService.DeleteUserTimelinesAsync(userId, cancellationToken);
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
        // Optional values are passed on as given, so omitted secrets reach ManicTimeUser as null.
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        return (await DeactivateUserAsync(serverUser, cancellationToken))!;
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        // No license, or the no-license marker, gives one seat, never unlimited ones.
        int maximumUsers = _licenseReader.Evaluate()?.Quota.SeatCount ?? 1;
        // Only users that are neither deleted nor archived take a seat. The check is strict, so with
        // a limit of 10 the answer is true only while 9 or fewer are counted.
        int count = (await _userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeArchived = false}, cancellationToken)).Length;
        return count < maximumUsers;
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users,
        int currentUserId,
        CancellationToken cancellationToken = default)
    {
        // Only the argument order changes; currentUserId moves to the front.
        return await GetUsersAllowedOperationsAsync(currentUserId, users, cancellationToken);
    }

    public async Task<bool> CheckAllowedOperationsAsync(
        ServerUser user,
        int currentUserId,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default)
    {
        // An operation value carrying the Disabled or IsLastAdmin flag returns false at once,
        // without calling IsUserOperationAllowedAsync.
        return !serverUserOperation.HasFlag(ServerUserOperation.Disabled) && !serverUserOperation.HasFlag(ServerUserOperation.IsLastAdmin) && await IsUserOperationAllowedAsync(currentUserId, user, serverUserOperation, cancellationToken);
    }
}
