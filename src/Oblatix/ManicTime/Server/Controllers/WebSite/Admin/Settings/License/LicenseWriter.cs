/*
 * Saves a license key into the global client settings. The current settings are read, any missing
 * Global or Licensing section is created, and the key string is set. The whole client settings
 * object is then written back through an updater and committed.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

/// <summary>Stores the token's key string as the global client settings' Licensing.License.</summary>
internal class LicenseWriter(GlobalAppSettings globalAppSettings)
{
    public async Task WriteLicenseKeyAsync(LicenseToken licenseKey, CancellationToken cancellationToken)
    {
        var clientSettings = globalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings();
        var global = clientSettings.Global ??= new ClientSettingsGlobalDto();
        (global.Licensing ??= new LicensingSettingsDto()).License = licenseKey.ToKeyString();

        // The settings object is changed in memory first and is only handed to the updater
        // afterwards.
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.Set(ClientSettingsDto.Key, clientSettings);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
