using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class ViewModelTests
{
    [Fact]
    public async Task PasswordPolicyIsReadFromTheSettingsSnapshot()
    {
        using var server = new TestServer();
        var settings = server.Resolve<GlobalAppSettings>();
        var defaults = PasswordPolicyViewModel.CreateFromSettings(settings.GetSnapshot());
        Assert.Equal((0, 0), (defaults.MinPasswordLength, defaults.MinPasswordCharacterGroups));

        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("PasswordPolicyMinLength", 12);
            updater.Set("PasswordPolicyMinCharacterGroups", 3);
            await updater.CommitAsync();
        }
        var configured = PasswordPolicyViewModel.CreateFromSettings(settings.GetSnapshot());
        Assert.Equal((12, 3), (configured.MinPasswordLength, configured.MinPasswordCharacterGroups));
    }

    [Fact]
    public void SystemDefaultTimeZoneIsLabelledWithTheTranslatedSystemWord()
    {
        var zone = " " + TimeZoneInfo.Local.DisplayName;
        var translated = TimeZoneViewModel.SystemDefault(new Translation(new Dictionary<string, string> { ["administration.general.system"] = "System" }));
        Assert.Equal(new TimeZoneViewModel("", "(System)" + zone), translated);
        Assert.Equal("()" + zone, TimeZoneViewModel.SystemDefault(new Translation(new Dictionary<string, string>())).DisplayName);
    }

    [Fact]
    public void WorkFreeDayModelIsMadeFromADayOrNull()
    {
        Assert.Equal(new WorkFreeDayModel(new DateTime(2025, 12, 25), "Christmas"), WorkFreeDayModel.Create(new WorkDayWithName(new DateOnly(2025, 12, 25), "Christmas")));
        Assert.Null(WorkFreeDayModel.Create(null));
    }

    [Fact]
    public async Task WorkTimeUserIsMadeFromAStoredUser()
    {
        using var server = new TestServer();
        var users = server.Resolve<IUserDatabase>();
        var saved = await users.SaveAsync(new ServerUser { Username = "ann", DisplayName = "Ann Lee" }, default);
        var user = new WorkTimeUser((await users.GetUsersAsync(default, saved.UserId)).Single());
        Assert.Equal((saved.UserId.ToString(), "Ann Lee"), (user.UserId, user.DisplayName));
    }

    [Fact]
    public void ActiveTimeSettingsAreCopiedForTheView()
    {
        string[] tags = ["work", "meeting"];
        var view = new WortTimeActiveTimeSettings(new ServerActiveTimeSettings(ActiveTimeSource.Tags, ActiveTagsType.Exclude, tags));
        Assert.Equal((ActiveTimeSource.Tags, ActiveTagsType.Exclude), (view.ActiveTimeSource, view.ActiveTagsType));
        Assert.Same(tags, view.ActiveTagsList);
    }

    [Fact]
    public void CustomWorkTimeIsDefaultCustomOrDisabled()
    {
        var none = new WorkTimeCustomWorkTimeSettings(new CustomWorkTimeSettings(4, null, null));
        Assert.Equal((4, CustomWorkTimeSetingsType.Default, CustomWorkTimeSetingsType.Default), (none.OwnerId, none.ExpectedUserWorkHoursType, none.RequiredPresenceType));
        Assert.Null(none.ExpectedUserWorkHoursInSeconds);
        Assert.Null(none.RequiredPresenceFromInSeconds);

        var from = new TimeOnlySeconds(new TimeOnly(8, 30));
        var to = new TimeOnlySeconds(new TimeOnly(17, 0));
        var custom = new WorkTimeCustomWorkTimeSettings(new CustomWorkTimeSettings(5, new ExpectedWorkHours(true, 7.5), new RequiredPresence(true, from, to)));
        Assert.Equal((CustomWorkTimeSetingsType.CustomTime, 7.5, 27000), (custom.ExpectedUserWorkHoursType, custom.ExpectedUserWorkHours, custom.ExpectedUserWorkHoursInSeconds));
        Assert.Equal((CustomWorkTimeSetingsType.CustomTime, from, to, 30600, 61200),
            (custom.RequiredPresenceType, custom.RequiredPresenceFrom, custom.RequiredPresenceTo, custom.RequiredPresenceFromInSeconds, custom.RequiredPresenceToInSeconds));

        var disabled = new WorkTimeCustomWorkTimeSettings(new CustomWorkTimeSettings(6, new ExpectedWorkHours(false, 0), new RequiredPresence(false, from, to)));
        Assert.Equal((CustomWorkTimeSetingsType.DisableTime, CustomWorkTimeSetingsType.DisableTime), (disabled.ExpectedUserWorkHoursType, disabled.RequiredPresenceType));
    }

    [Fact]
    public void TransferResourcesCopyTheirSource()
    {
        var report = SharedReportResource.Create(new SharedReport { Id = 3, Hash = "h3", Name = "Weekly", TagCombinations = ["a, b"], BillableFilterType = 2 });
        Assert.Equal((3, "h3", "Weekly", 2), (report.Id, report.Hash, report.Name, report.BillableFilterType));
        Assert.Equal(["a, b"], report.TagCombinations);

        var time = new DateTimeOffset(2025, 3, 1, 9, 0, 0, TimeSpan.FromHours(1));
        var screenshots = ScreenshotDocumentsResource.Create("oid-1", "env-1", time, 42);
        Assert.Equal(("oid-1", "env-1", time, 42L), (screenshots.OpenIdConnectUserId, screenshots.EnvironmentId, screenshots.ScreenshotTime, screenshots.Sequence));
    }
}
