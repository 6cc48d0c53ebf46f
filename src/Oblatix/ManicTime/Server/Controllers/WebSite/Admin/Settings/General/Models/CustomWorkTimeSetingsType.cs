namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;

/// <summary>How a user's work time differs from the server's: not at all, custom times, or no work time.</summary>
public enum CustomWorkTimeSetingsType
{
    Default,
    CustomTime,
    DisableTime
}
