/*
 * Extension methods that read the password policy's minimum length and minimum number of character
 * groups from a settings snapshot, using the two key constants.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Users.Validation;

/// <summary>The password policy's settings; an unset value is 0, no minimum.</summary>
public static class PasswordPolicySettings
{
    public const string MinLengthKey = "PasswordPolicyMinLength";
    public const string MinCharacterGroupsKey = "PasswordPolicyMinCharacterGroups";

    public static int GetPasswordPolicyMinLength(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int>(MinLengthKey);

    public static int GetPasswordPolicyMinCharacterGroups(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int>(MinCharacterGroupsKey);
}
