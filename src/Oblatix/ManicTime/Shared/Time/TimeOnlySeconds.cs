namespace Oblatix.ManicTime.Shared.Time;

/// <summary>A time of day.</summary>
public readonly record struct TimeOnlySeconds(TimeOnly Time)
{
    /// <summary>Seconds since midnight.</summary>
    public double ToTimeSpanSeconds() => Time.ToTimeSpan().TotalSeconds;
}
