using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The client settings (setting "ClientSettings"): Global holds what applies to every client.</summary>
public class ClientSettingsDto
{
    public const string Key = "ClientSettings";

    public ClientSettingsGlobalDto? Global { get; set; }

    public ClientSettingsGlobalDto? DeserializeGlobal() => Global;
}

public class ClientSettingsGlobalDto
{
    public LicensingSettingsDto? Licensing { get; set; }
}

public class LicensingSettingsDto
{
    /// <summary>The stored license token's key string (LicenseToken.ToKeyString), blank when none is saved.</summary>
    public string? License { get; set; }
}

public static class ClientSettingsExtensions
{
    /// <summary>The stored client settings, else the configured ones, else empty ones.</summary>
    public static ClientSettingsDto GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ClientSettingsDto?>(ClientSettingsDto.Key) ?? new ClientSettingsDto();
}
