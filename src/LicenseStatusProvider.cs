/*
 * Works out the current license state from global client settings. Evaluate reads the global-scope
 * settings snapshot, takes its Licensing section and parses the stored License string into a
 * LicenseToken. A missing or blank string gives null, and a no-license token gives
 * LicenseSnapshot.None. Any other token's name and edition go to the LicenseDataProvider, and the
 * snapshot pairs the token with the status that provider returns.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseStatusProvider
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LicenseDataProvider _decrypter;

    public LicenseStatusProvider(GlobalAppSettings globalAppSettings, LicenseDataProvider decrypter)
    {
        _globalAppSettings = globalAppSettings;
        _decrypter = decrypter;
    }

    public LicenseSnapshot? Evaluate()
    {
        var clientSettings = _globalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();
        var licensingSettings = clientSettings?.Licensing;
        
        // The result of this check is ignored, so a null section still flows on and is passed to
        // Parse as a null license.
        DeploymentFileValidator.IsNotNull(licensingSettings);

        var licenseToken = LicenseToken.Parse(licensingSettings?.License);
        if (licenseToken is null)
            return null;
        if (licenseToken.Kind == LicenseType.None)
            return LicenseSnapshot.None;

        // Trimmed name and edition from the token are the lookup keys, so a null result here means
        // no status is available.
        var license = _decrypter.GetLicenseStatus(licenseToken.Name, licenseToken.Edition);
        if (license is null)
            return null;

        return new LicenseSnapshot(licenseToken, license);
    }
}
