/*
 * More of UserService: builders for get-or-create results, a retried change, display-name
 * building, and Active Directory lookups for an email address. The directory methods work only on
 * Windows. They read either the principal's underlying DirectoryEntry or its account name and
 * context.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Helpers;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>The user service's helpers: the get-or-create results, the retried save and the directory lookups.</summary>
public partial class UserService
{
    private readonly CustomWorkTimeSettingsService _customWorkTimeSettingsService;

    /// <summary>
    /// A new settings wrapper is created on each access; it holds nothing but the settings.
    /// </summary>
    private SkypeIntegrationSettings SkypeIntegration => new(_globalAppSettings);

    /// <summary>
    /// A success result carries the user, which may be null.
    /// </summary>
    private static GetOrCreateUserResult Success(ServerUser? user) => new(user);

    /// <summary>
    /// A failure carries no user, the Failed status and the exception.
    /// </summary>
    private static GetOrCreateUserResult FailedWithError(ProMTException exception) => new(null, status: ResultStatus.Failed, exception: exception);

    /// <summary>Runs the change, trying up to three times.</summary>
    private async Task SaveChangesWithRetryAsync(Action change, CancellationToken cancellationToken)
    {
        // Attempts 1 and 2 swallow any exception and then wait 100 ms and 200 ms. The third
        // attempt's exception propagates. A cancelled delay throws and ends the retries.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                change();
                return;
            }
            catch (Exception) when (attempt < 3)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100 * attempt), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Example: ("jdoe", "Ann", null) gives "Ann". When both names are null, empty or blank, the
    /// username is used.
    /// </summary>
    private string ConstructDisplayNameFromUserDetails(string username, string? firstName, string? lastName) =>
        string.IsNullOrWhiteSpace(firstName + lastName) ? username : $"{firstName} {lastName}".Trim();

    /// <summary>The directory entry's "mail" attribute.</summary>
    [SupportedOSPlatform("windows")]
    private string GetEmailAddressFromUserPrincipal(UserPrincipal userPrincipal, string scheme) =>
        userPrincipal.GetUnderlyingObject() is DirectoryEntry entry && entry.Path.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)
            ? entry.Properties["mail"].Value as string ?? ""
            : "";

    /// <summary>The account name at the principal's domain.</summary>
    [SupportedOSPlatform("windows")]
    private string ConstructMailFromUserPrincipal(UserPrincipal userPrincipal, string scheme) =>
        string.IsNullOrEmpty(userPrincipal.SamAccountName) ? "" : userPrincipal.SamAccountName + "@" + userPrincipal.Context.Name;
}

/// <summary>Whether the Skype integration (setting SkypeIntegration) is configured.</summary>
public class SkypeIntegrationSettings(GlobalAppSettings settings)
{
    /// <summary>
    /// Reads the setting from a new snapshot on every access.
    /// </summary>
    public bool HasConfiguredSkypeIntegration => settings.GetSnapshot().Get<bool>("SkypeIntegration");
}
