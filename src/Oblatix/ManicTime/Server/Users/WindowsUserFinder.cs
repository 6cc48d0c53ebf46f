/*
 * Looks up Windows accounts by name or security identifier and reads their details from the local
 * machine or the domain. Find and FindBySecurityId both go through FindByIdentityReference, which
 * translates to an account name and builds a WindowsUser. Each WindowsUser gets this class's
 * GetUserDetailsAsync as its details callback, and that method tries the machine context and then
 * the domain context on a worker thread. Separately, GetDirectorySearcher supplies a domain
 * searcher for person users, which FindAllUsersAsync enumerates and FindAsync scans by user key.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Windows;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    /// <summary>A searcher of the machine's domain, or null where the domain cannot be reached.</summary>
    [SupportedOSPlatform("windows")]
    public DirectorySearcher? GetDirectorySearcher()
    {
        // Any failure to reach the computer's domain, such as on a machine outside a domain, is
        // logged and reported as null.
        try
        {
            return new DirectorySearcher(Domain.GetComputerDomain().GetDirectoryEntry(), "(&(objectCategory=person)(objectClass=user))");
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }
    }

    /// <summary>
    /// Loads the whole directory and then matches by user key in memory, so each call costs a full
    /// enumeration. It returns null when no entry matches.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task<ActiveDirectoryUser?> FindAsync(DirectorySearcher directorySearcher, ServerUser user, CancellationToken cancellationToken) =>
        (await FindAllUsersAsync(directorySearcher, cancellationToken)).FirstOrDefault(a => a.UserKey == user.UserKey);

    [SupportedOSPlatform("windows")]
    public Task<ActiveDirectoryUser[]> FindAllUsersAsync(DirectorySearcher directorySearcher, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // The result collection is disposed when the lambda returns, after ToArray has copied
            // every entry out.
            using var results = directorySearcher.FindAll();
            // Each entry's binary objectSid is converted to its string form. A missing display
            // name becomes an empty string, while a missing mail value stays null.
            return results.Cast<SearchResult>()
                .Select(a => a.GetDirectoryEntry())
                .Select(a => new ActiveDirectoryUser(
                    new SecurityIdentifier((byte[])a.Properties["objectSid"].Value!, 0).ToString(),
                    (string)a.Properties["sAMAccountName"].Value!,
                    a.Properties["displayName"].Value as string ?? "",
                    a.Properties["mail"].Value as string))
                .ToArray();
        }, cancellationToken);

    [SupportedOSPlatform("windows")]
    public WindowsUser? Find(string username)
    {
        if(!username.Contains('\\') && !username.Contains('@'))
        {
            // Unqualified user name.
            // https://learn.microsoft.com/en-us/windows-server/identity/ad-ds/manage/understand-security-identifiers#security-principals
            username = SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
        }
            
        var account = new NTAccount(username);

        try
        {
            // The name is translated to a SID here, and FindByIdentityReference then translates
            // the SID back to get the account name. Catching SystemException covers both lookup
            // errors listed below.
            var securityIdentifier = account.Translate(typeof(SecurityIdentifier));
            return FindByIdentityReference(securityIdentifier);
        }
        catch (SystemException)
        {
            // Domain is not accessible:  "An error ocurred querying the account lookup service."
            // Domain does not exist:     "Some or all identity references could not be translated."
        }
        return null;
    }

    /// <summary>
    /// A malformed SID string throws from the SecurityIdentifier constructor instead of returning
    /// null.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public WindowsUser? FindBySecurityId(string securityIdentifier) => FindByIdentityReference(new SecurityIdentifier(securityIdentifier));

    [SupportedOSPlatform("windows")]
    public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        // The token is checked only between the blocking context lookups, so a lookup already in
        // progress is not interrupted. A cancellation raised inside the try is caught like any
        // other error, logged and returned as null.
        return Task.Run(() =>
        {
            try
            {
                // The machine context is tried before the domain context, so a local account that
                // has a name wins. A context that yields no name falls through to the next one.
                ContextType[] contextTypes = { ContextType.Machine, ContextType.Domain }; // ContextType.ApplicationDirectory - LDAP(not Active Directory). Requires ipAddress, port, username, password
                foreach (var contextType in contextTypes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var details = GetUserDetails(securityIdentifier, contextType);
                    cancellationToken.ThrowIfCancellationRequested();
                    // Details without a name are discarded, even if they carry an email.
                    if (details?.Name is not null)
                        return details;
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            return null;
        }, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private UserDetails? GetUserDetails(
        string securityIdentifier, 
        ContextType contextType)
    {
        // A failure to open the context or find the principal is logged and gives null, which lets
        // the caller move on to the next context type.
        try
        {
            using PrincipalContext context = new PrincipalContext(contextType);
            using UserPrincipal user = UserPrincipal.FindByIdentity(context, securityIdentifier);
            if (user != null)
            {
                // The display name is preferred, falling back to the principal's Name. The email
                // may be null.
                return new UserDetails(name: user.DisplayName ?? user.Name, email: user.EmailAddress);
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
        return null;
    }

    
    /// <returns>null if identityReference cannot be translated to account.</returns>
    [SupportedOSPlatform("windows")]
    private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
    {
        WindowsUser? windowsUser = null;
        try
        {
            // Only an unmapped SID is caught here. Other translation errors propagate: Find
            // catches them as SystemException, but FindBySecurityId passes them on.
            var account = identityReference.Translate(typeof(NTAccount));
            // The details callback is bound to this finder, so a later
            // WindowsUser.GetUserDetailsAsync call queries the machine and then the domain under
            // its own timeout.
            windowsUser = new WindowsUser(
                securityId: identityReference.ToString(),
                username: account.Value,
                getUserDetailsBySidAsync: GetUserDetailsAsync);
        }
        catch (IdentityNotMappedException)
        {
            // SID not found
        }
        return windowsUser;
    }
}
