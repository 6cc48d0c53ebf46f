namespace Oblatix.ManicTime.Server.WorkFreeDays;

/// <summary>A named day, such as a public holiday.</summary>
public record WorkDayWithName(DateOnly Date, string Name);
