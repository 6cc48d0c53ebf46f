/// <summary>
/// Answers what a license name and key are entitled to: null when the key cannot be verified for the name.
/// </summary>
internal interface LicenseDataProvider
{
    LicenseEntitlement? GetLicenseStatus(string name, string key);
}
