/*
 * Bundles the work-free days, the selected country and the manually entered years for one save
 * request.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models
{
	public record SaveWorkFreeDaysModel(
		WorkFreeDayModel[] Days,
		WorkFreeDaysController.WorkFreeDaysCountryModel SelectedCountry,
		int[] ManualEntryYears);
}
