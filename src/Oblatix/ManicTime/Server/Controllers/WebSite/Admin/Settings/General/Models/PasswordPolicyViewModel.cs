/*
 * Carries the two password policy limits, minimum length and minimum count of character groups, to
 * the settings page. Neither value can change after construction, and CreateFromSettings is the
 * way to fill them from the global settings snapshot.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Users.Validation;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;

public class PasswordPolicyViewModel
{
	public int MinPasswordLength { get; }
	public int MinPasswordCharacterGroups { get; }

	public PasswordPolicyViewModel(int minPasswordLength, int minPasswordCharacterGroups)
	{
		MinPasswordLength = minPasswordLength;
		MinPasswordCharacterGroups = minPasswordCharacterGroups;
	}

	/// <summary>
	/// Reads both limits from the same snapshot, so the pair reflects one consistent view of the
	/// settings.
	/// </summary>
	public static PasswordPolicyViewModel CreateFromSettings(IGlobalAppSettingsSnapshot settingsSnapshot)
	{
		return new(
			settingsSnapshot.GetPasswordPolicyMinLength(),
			settingsSnapshot.GetPasswordPolicyMinCharacterGroups());
	}
}
