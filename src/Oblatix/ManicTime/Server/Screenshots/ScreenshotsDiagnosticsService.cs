using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>The screenshots kept on disk, one folder a user (named by the user's name).</summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings settings)
{
    public Task DeleteScreenshotsForUserAsync(string username, CancellationToken cancellationToken)
    {
        var dir = Path.Combine(settings.GetSnapshot().GetScreenshotsSettings().Dir!, username);
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
        return Task.CompletedTask;
    }
}
