/*
 * Keeps the Windows service name, which is "Server" unless Initialize finds a WindowsServiceName
 * setting. A missing setting keeps the current name.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    public static string ServiceName { get; private set; } = "Server";

    public static void Initialize(GlobalAppSettings settings)
    {
        ServiceName = settings.GetSnapshot().Get<string>("WindowsServiceName") ?? ServiceName;
    }
}
