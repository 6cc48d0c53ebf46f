namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General;

/// <summary>The general settings shown with the work-time settings.</summary>
public class GeneralSettings
{
}
