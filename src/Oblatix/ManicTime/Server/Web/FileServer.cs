using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>The folder that static files are served from (the wwwroot beside the binary, or the configured one).</summary>
public static class FileServer
{
    public static string RootPath { get; private set; } = "";

    public static void Initialize(GlobalAppSettings settings)
    {
        RootPath = Path.GetFullPath(settings.GetSnapshot().Get<string>("WebRoot") ?? "wwwroot");
    }
}
