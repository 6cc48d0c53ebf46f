using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public record CustomWorkTime(DateTime StartTime, DateTime EndTime);

public class CustomWorkTimeDays
{
    public List<CustomWorkTime> WorkTimes { get; set; } = [];
}

public record CustomWorkTimeEntry(int UserId, CustomWorkTimeDays Settings);

/// <summary>A user's custom work times on single days, one record a user.</summary>
public class CustomWorkTimeSettingsService(JsonStore store)
{
    private const string Table = "CustomWorkTimes";

    public Task<CustomWorkTimeEntry[]> GetCustomWorkTimeSettingsAsync(List<(int UserId, ServerUser User)> users, CancellationToken cancellationToken) =>
        Task.FromResult(users
            .Select(a => (a.UserId, Settings: store.Get<CustomWorkTimeDays>(Table, a.UserId.ToString())))
            .Where(a => a.Settings != null)
            .Select(a => new CustomWorkTimeEntry(a.UserId, a.Settings!))
            .ToArray());

    /// <summary>Deletes the user's work times that start at the given times; the record goes when none are left.</summary>
    public Task DeleteCustomWorkTimeSettings(int userId, List<DateTime> startTimes)
    {
        var settings = store.Get<CustomWorkTimeDays>(Table, userId.ToString());
        if (settings == null) return Task.CompletedTask;
        settings.WorkTimes.RemoveAll(a => startTimes.Contains(a.StartTime));
        if (settings.WorkTimes.Count == 0) store.Delete(Table, userId.ToString());
        else store.Put(Table, userId.ToString(), settings);
        return Task.CompletedTask;
    }
}
