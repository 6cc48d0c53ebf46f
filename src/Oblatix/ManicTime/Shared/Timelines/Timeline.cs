using Oblatix.ManicTime.Shared.Tagging;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A user's timeline as the server database keeps it, with its tags.</summary>
public class Timeline
{
    public string TimelineKey { get; set; } = "";
    public int OwnerId { get; set; }
    public TimelineSchema Schema { get; set; } = new();

    /// <summary>The device the timeline was recorded on; null for a timeline kept on the server itself.</summary>
    public string? DeviceName { get; set; }

    public List<Tag> Tags { get; set; } = [];

    public string GetDeviceDisplayName() => DeviceName ?? "Server";

    /// <summary>A timeline recorded on one of the user's own devices; the server's timelines are not private.</summary>
    public bool IsPrivateUserTimeline(int userId) => OwnerId == userId && DeviceName != null;
}

public class TimelineSchema
{
    public TimelineType Type { get; set; } = TimelineType.Tags;
}

public record TimelineType(string Name)
{
    public static TimelineType Tags { get; } = new("Tags");
}
