using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// One user's work time where it differs from the server's. A null part follows the server; a part
/// that is not enabled means no work time of that kind.
/// </summary>
public record CustomWorkTimeSettings(int OwnerId, ExpectedWorkHours? ExpectedWorkHours, RequiredPresence? RequiredPresence);

public record ExpectedWorkHours(bool Enabled, double Hours);

public record RequiredPresence(bool Enabled, TimeOnlySeconds StartTimeOfDay, TimeOnlySeconds EndTimeOfDay);

public class CustomWorkTimeSettingsList : List<CustomWorkTimeSettings>
{
    public void RemoveRange(IEnumerable<CustomWorkTimeSettings> items)
    {
        foreach (var item in items)
            Remove(item);
    }
}

/// <summary>All users' custom work-time settings, kept in the global settings under one key.</summary>
public static class CustomWorkTimeSettingsExtensions
{
    private const string Key = "WorkTimeCustomWorkTime";

    public static CustomWorkTimeSettingsList GetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater) =>
        updater.Get<CustomWorkTimeSettingsList>(Key) ?? new CustomWorkTimeSettingsList();

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, CustomWorkTimeSettingsList settings) =>
        updater.Set(Key, settings);
}
