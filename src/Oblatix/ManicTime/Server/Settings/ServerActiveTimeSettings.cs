namespace Oblatix.ManicTime.Server.Settings;

/// <summary>What counts as active time: computer use, or time on tags.</summary>
public enum ActiveTimeSource
{
    Computer,
    Tags
}

/// <summary>Whether the listed tags are the active ones or the ones left out.</summary>
public enum ActiveTagsType
{
    Include,
    Exclude
}

/// <summary>The server's active-time settings; Type and Tags apply when Source is Tags.</summary>
public record ServerActiveTimeSettings(ActiveTimeSource Source, ActiveTagsType Type, string[] Tags);
