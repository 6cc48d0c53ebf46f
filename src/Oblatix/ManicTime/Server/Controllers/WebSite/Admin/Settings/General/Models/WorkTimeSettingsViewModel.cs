/*
 * Gathers what the work-time settings page needs: the users, the general settings, the active-time
 * settings and the custom work-time settings of each owner. Each helper class copies its values
 * from a server or domain object in its constructor and exposes them as read-only properties.
 * WorkTimeCustomWorkTimeSettings also turns each optional setting into a three-way type and adds
 * whole-second versions of its times and hours.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;

public class WorkTimeSettingsViewModel
{
	public WorkTimeUser[]? Users { get; set; }
	public WebSite.Shared.Settings.General.GeneralSettings? Settings { get; set; }
	public WortTimeActiveTimeSettings? ActiveTimeSettings { get; set; }
	public WorkTimeCustomWorkTimeSettings[]? CustomWorkTimeSettings { get; set; }
}

public class WorkTimeUser
{
	public string UserId { get; }
	public string DisplayName { get; }

	/// <summary>
	/// Turns the user id into a string, so the page gets it as text.
	/// </summary>
	public WorkTimeUser(ServerUser user)
	{
		UserId = user.UserId.ToString();
		DisplayName = user.DisplayName;
	}
}

public class WortTimeActiveTimeSettings
{


	public ActiveTimeSource ActiveTimeSource { get; }
	public ActiveTagsType ActiveTagsType { get; }
	public string[] ActiveTagsList { get; }

	public WortTimeActiveTimeSettings(ServerActiveTimeSettings settings)
	{
		ActiveTimeSource = settings.Source;
		ActiveTagsType = settings.Type;
		ActiveTagsList = settings.Tags;
	}
}

public class WorkTimeCustomWorkTimeSettings
{
	public int OwnerId { get; }

	public CustomWorkTimeSetingsType ExpectedUserWorkHoursType { get; }
	public double? ExpectedUserWorkHours { get; }
	public CustomWorkTimeSetingsType RequiredPresenceType { get; }
	public TimeOnlySeconds? RequiredPresenceFrom { get; }
	public TimeOnlySeconds? RequiredPresenceTo { get; }

	public int? RequiredPresenceFromInSeconds { get; }
	public int? RequiredPresenceToInSeconds { get; }

	public int? ExpectedUserWorkHoursInSeconds { get; }

	public WorkTimeCustomWorkTimeSettings(CustomWorkTimeSettings settings)
	{
		OwnerId = settings.OwnerId;
		// Null settings give Default, enabled settings give CustomTime, and disabled settings give
		// DisableTime. The hours are still copied when disabled.
		ExpectedUserWorkHoursType = settings.ExpectedWorkHours == null ? CustomWorkTimeSetingsType.Default
			: settings.ExpectedWorkHours.Enabled ? CustomWorkTimeSetingsType.CustomTime
			: CustomWorkTimeSetingsType.DisableTime;
		ExpectedUserWorkHours = settings.ExpectedWorkHours?.Hours;
		RequiredPresenceType = settings.RequiredPresence == null ? CustomWorkTimeSetingsType.Default
			: settings.RequiredPresence.Enabled ? CustomWorkTimeSetingsType.CustomTime
			: CustomWorkTimeSetingsType.DisableTime;
		RequiredPresenceFrom = settings.RequiredPresence?.StartTimeOfDay;
		RequiredPresenceTo = settings.RequiredPresence?.EndTimeOfDay;
		// The seconds fields stay null when the time of day is missing. Otherwise they hold the
		// whole seconds from midnight, taken with an int cast.
		RequiredPresenceFromInSeconds = RequiredPresenceFrom == null ? null : (int)RequiredPresenceFrom.Value.ToTimeSpanSeconds();
		RequiredPresenceToInSeconds = RequiredPresenceTo == null ? null : (int)RequiredPresenceTo.Value.ToTimeSpanSeconds();
		// Hours become seconds with rounding, not truncation. For example, 7.5 hours gives 27000
		// seconds.
		ExpectedUserWorkHoursInSeconds = ExpectedUserWorkHours == null ? null : Convert.ToInt32(TimeSpan.FromHours(ExpectedUserWorkHours.Value).TotalSeconds);
	}
}
