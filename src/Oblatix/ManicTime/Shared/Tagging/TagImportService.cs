using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>How a tag came onto its timeline.</summary>
public enum TagMode
{
    Manual,
    Automatic
}

public record Tag(string Name, DateTime StartTime, DateTime EndTime, TagMode Mode = TagMode.Manual);

public class TagImportService(ITimelineService timelineService)
{
    /// <summary>Copies the source's tags into the target, each with the given mode, and saves the target.</summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        target.Tags.AddRange(source.Tags.Select(a => a with { Mode = mode }));
        await timelineService.SaveTimelineAsync(target, cancellationToken).ConfigureAwait(false);
    }
}
