namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The tracker settings (deployment) file that the setup page hands out.</summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }

    /// <summary>"forbid": the tracker may not override these settings.</summary>
    public string? _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
}
