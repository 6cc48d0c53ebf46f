namespace Oblatix.ManicTime.Shared.TimeProviders;

/// <summary>The time and time zone of the machine.</summary>
public sealed class Clock
{
    public static Clock System { get; } = new();

    /// <summary>The local time.</summary>
    public DateTime DateTimeNow() => DateTime.Now;

    public TimeZoneInfo TimeZone() => TimeZoneInfo.Local;
}
