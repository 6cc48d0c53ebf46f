/*
 * Checks two admin settings view models. The password policy model takes its minimum length and
 * character groups from a global settings snapshot: 0 and 0 by default, then 12 and 3 once they
 * are committed. The custom work-time model maps each optional setting to a type: missing gives
 * Default, enabled gives CustomTime with values in seconds, and disabled gives DisableTime.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Time;

namespace Server.Tests;

public class ViewModelTests
{
    [Fact]
    public async Task PasswordPolicyIsReadFromTheSettingsAndCustomWorkTimeIsDefaultCustomOrDisabled()
    {
        using var server = new TestServer();
        var settings = server.Resolve<GlobalAppSettings>();
        var defaults = PasswordPolicyViewModel.CreateFromSettings(settings.GetSnapshot());
        Assert.Equal((0, 0), (defaults.MinPasswordLength, defaults.MinPasswordCharacterGroups));
        // The updater is disposed after the commit, and a fresh snapshot is then taken so the new
        // values are read.
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("PasswordPolicyMinLength", 12);
            updater.Set("PasswordPolicyMinCharacterGroups", 3);
            await updater.CommitAsync();
        }
        var configured = PasswordPolicyViewModel.CreateFromSettings(settings.GetSnapshot());
        Assert.Equal((12, 3), (configured.MinPasswordLength, configured.MinPasswordCharacterGroups));

        // Both optional settings are null here, so both types are Default and no seconds are set.
        var none = new WorkTimeCustomWorkTimeSettings(new CustomWorkTimeSettings(4, null, null));
        Assert.Equal((CustomWorkTimeSetingsType.Default, CustomWorkTimeSetingsType.Default), (none.ExpectedUserWorkHoursType, none.RequiredPresenceType));
        Assert.Null(none.ExpectedUserWorkHoursInSeconds);

        var from = new TimeOnlySeconds(new TimeOnly(8, 30));
        var to = new TimeOnlySeconds(new TimeOnly(17, 0));
        var custom = new WorkTimeCustomWorkTimeSettings(new CustomWorkTimeSettings(5, new ExpectedWorkHours(true, 7.5), new RequiredPresence(true, from, to)));
        // 7.5 hours × 3600 = 27000 seconds.
        Assert.Equal((CustomWorkTimeSetingsType.CustomTime, 27000), (custom.ExpectedUserWorkHoursType, custom.ExpectedUserWorkHoursInSeconds));
        // 8:30 is 8×3600 + 30×60 = 30600 seconds, and 17:00 is 61200.
        Assert.Equal((CustomWorkTimeSetingsType.CustomTime, 30600, 61200), (custom.RequiredPresenceType, custom.RequiredPresenceFromInSeconds, custom.RequiredPresenceToInSeconds));

        // Enabled set to false gives DisableTime, even though presence times are supplied.
        var disabled = new WorkTimeCustomWorkTimeSettings(new CustomWorkTimeSettings(6, new ExpectedWorkHours(false, 0), new RequiredPresence(false, from, to)));
        Assert.Equal((CustomWorkTimeSetingsType.DisableTime, CustomWorkTimeSetingsType.DisableTime), (disabled.ExpectedUserWorkHoursType, disabled.RequiredPresenceType));
    }
}
