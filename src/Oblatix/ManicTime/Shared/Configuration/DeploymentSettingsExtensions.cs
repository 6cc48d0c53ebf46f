using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Configuration;

public static class DeploymentSettingsExtensions
{
    /// <summary>The deployment file kept in the settings ("Deployment"), if any.</summary>
    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DeploymentFileDto?>("Deployment");
}
