/*
 * At startup, requires the screenshot storage provider to be the local-disk one and creates the
 * configured screenshots folder, so code that later writes screenshots finds it in place. Any
 * other provider name makes StartAsync throw NotSupportedException, and stopping does nothing.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Screenshots;

/// <summary>Screenshots are kept on the local disk, in the configured screenshots folder.</summary>
public class ScreenshotStorageConfigurationService(GlobalAppSettings settings) : IStartupService
{
    /// <summary>
    /// Static and settable, so one value holds for every instance and must be set before StartAsync
    /// runs to take effect.
    /// </summary>
    public static string DefaultProviderName { get; set; } = "LocalDisk";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (DefaultProviderName != "LocalDisk")
            throw new NotSupportedException("Screenshot storage provider '" + DefaultProviderName + "' is not supported.");
        // CreateDirectory also succeeds when the folder already exists, so a restart on the same
        // data folder passes this line.
        Directory.CreateDirectory(settings.GetSnapshot().GetScreenshotsSettings().Dir!);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
