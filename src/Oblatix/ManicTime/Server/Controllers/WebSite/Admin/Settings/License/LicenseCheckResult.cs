/*
 * Carries the outcome of checking a license name and key: an error code string, or, on success, a
 * free-upgrade expiration date and seat quantity; the static instances are shared preset outcomes.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult
{
    public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
    {
        ErrorMessage = errorMessage;
        FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
        Quantity = quantity;
    }

    public string? ErrorMessage { get; }
    public DateTime? FreeUpgradeExpirationDate { get; }
    public int? Quantity { get; }

    /// <summary>
    /// Has no error and no data; the controller returns it when the caller lacks the settings
    /// permission.
    /// </summary>
    public static LicenseCheckResult Null = new(null, default, default);
    public static LicenseCheckResult InvalidLicenseKey = new("Invalid", default, default);
    public static LicenseCheckResult Expired = new("Expired", default, default);
    public static LicenseCheckResult SHA1NotSupported = new("SHA1NotSupported", default, default);
}
