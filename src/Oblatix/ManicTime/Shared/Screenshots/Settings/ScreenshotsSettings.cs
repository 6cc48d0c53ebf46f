using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Screenshot settings. A null Dir is the default folder (Screenshots under the data folder), a null
/// Provider the default storage provider, a null KeepDays no limit.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, string? Provider, int? KeepDays, bool IsConfigured);

public static class ScreenshotsSettingsExtensions
{
    private const string Key = "Screenshots";

    /// <summary>The stored settings, with the folder resolved.</summary>
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        var settings = snapshot.Get<ScreenshotsSettings?>(Key) ?? new ScreenshotsSettings(false, null, null, null, false);
        return settings with { Dir = settings.Dir ?? Path.Combine(snapshot.DataDir(), "Screenshots") };
    }

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings settings) => updater.Set(Key, settings);

    /// <summary>Changes only whether screenshots are on; the folder and days stay.</summary>
    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled)
    {
        var settings = updater.Get<ScreenshotsSettings?>(Key) ?? new ScreenshotsSettings(enabled, null, null, null, true);
        updater.Set(Key, settings with { Enabled = enabled });
    }
}
