/*
 * Returns a year's work-free days together with an error message for the response.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models
{
	public record WorkFreeDaysForYearModel(WorkFreeDaysController.WorkFreeDayStringModel[] WorkFreeDays, string ResponseError);
}
