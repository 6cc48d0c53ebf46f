using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public static class GlobalAppSettingsExtensions
{
    /// <summary>"ManicTime" (the server's own sign-in), "Windows" or "OpenIdConnect".</summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("AuthenticationType");
}
