namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General;

/// <summary>Holds the models of the work-free days pages.</summary>
public class WorkFreeDaysController
{
    /// <summary>A country whose public holidays fill the work-free days.</summary>
    public record WorkFreeDaysCountryModel(string Code, string Name);

    /// <summary>A work-free day with its date as text.</summary>
    public record WorkFreeDayStringModel(string Date, string Name);
}
