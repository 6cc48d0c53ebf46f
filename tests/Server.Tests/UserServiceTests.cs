/*
 * Exercises UserService and the services around it against a real server started with no built-in
 * administrator. That server has one license seat and starts with no users. The tests cover
 * creation against the seat limit, locking and unlocking, finding users by their source, deletion
 * and the later sweep of leftover references, and clearing a user's private timelines and
 * work-time settings. They also cover changing email, team and mail error, password reset by mail
 * and its expiry, the allowed-operations rules, renaming duplicate names and user visibility.
 * Users are often written straight into IUserDatabase, which skips the service's own checks.
 */
using System.Net;
using System.Text.RegularExpressions;
using MimeKit;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Infra;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public sealed class UserServiceTests : IDisposable
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    // No built-in administrator: without a license the server has one seat.
    private readonly TestServer _server = new("--AdministratorUsername=");
    /// <summary>
    /// These properties resolve anew on every access, so after _server.Restart they use the new
    /// service provider.
    /// </summary>
    private UserService Service => _server.Resolve<UserService>();
    private IUserDatabase Users => _server.Resolve<IUserDatabase>();
    private ITimelineService Timelines => _server.Resolve<ITimelineService>();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Writes straight to the user database, so no seat limit or archiving applies. An optional
    /// change edits the new record before it is saved. Null stands for no change.
    /// </summary>
    private Task<ServerUser> UserAsync(string name, Action<ServerUser> change = null) =>
        Users.SaveAsync(ServerUser.CreateNew("ManicTime", name, name, name.ToUpperInvariant(), name + "@example.test").With(change ?? (_ => { })), Ct);

    /// <summary>
    /// With a password, the two following arguments get fixed non-null values. Without one, all
    /// three are null.
    /// </summary>
    private static ManicTimeUser Source(string name, string password = null, string lockSecret = null, string resetSecret = null) =>
        new(name, name, password, password == null ? null : "token", password == null ? null : "cookie", lockSecret, resetSecret);

    /// <summary>
    /// SingleOrDefault turns a removed user into null, which several tests assert.
    /// </summary>
    private async Task<ServerUser> ReadAsync(int userId) => (await Users.GetUsersAsync(Ct, userId)).SingleOrDefault();

    [Fact]
    public async Task CreateUserKeepsTheLockSecretAndArchivesPastTheSeatLimit()
    {
        var first = await Service.CreateUserAsync(Source("ann@example.test", lockSecret: "invite"), Ct);
        // The only seat is free, so the first user is created active.
        Assert.False(first.Archived);
        // Only a salted one-way hash of the lock secret is stored.
        Assert.True(_server.Resolve<PasswordHasher>().VerifyPassword(first.LockSecret, "invite"));
        var bob = await Service.CreateUserAsync(Source("bob@example.test", lockSecret: "invite"), Ct);
        // The seat is taken, so the second user is created but archived instead of refused.
        Assert.True(bob.Archived);
        Assert.False(await Service.IsUnlimitedLicenseAsync(Ct));
        // An archived user's mail error is kept, and once unlocked they still cannot sign in.
        await Service.SetMailErrorAsync(bob.UserId, "bounced", Ct);
        Assert.Equal("bounced", (await ReadAsync(bob.UserId)).MailError);
        Assert.NotNull(await Service.UnlockUserAsync(Source("bob@example.test", "pw", lockSecret: "invite"), Ct));
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.RequestTokenAsync("bob@example.test", "pw")).StatusCode);
        // An archived user takes no seat.
        await Service.DeleteUserAsync(first.UserId, Ct);
        // Once the active user is gone, the archived one leaves the count below the limit.
        Assert.True(await Service.IsUserCountBelowLicenseLimitAsync(Ct));

        // Creation is refused without a lock secret, and also for a name that is not an email
        // address even when it has one.
        await Assert.ThrowsAsync<ArgumentException>(() => Service.CreateUserAsync(Source("carl@example.test"), Ct));
        await Assert.ThrowsAsync<ArgumentException>(() => Service.CreateUserAsync(Source("no-address", lockSecret: "s"), Ct));
    }

    [Fact]
    public async Task UnlockNeedsTheLockSecretThenTheUserSignsInUntilLockedOrDeactivated()
    {
        var user = await Service.CreateUserAsync(Source("ann@example.test", lockSecret: "invite"), Ct);
        // A wrong lock secret returns null and leaves the user locked.
        Assert.Null(await Service.UnlockUserAsync(Source("ann@example.test", "pw", lockSecret: "wrong"), Ct));
        // A correct unlock clears the lock secret on the returned user.
        Assert.Null((await Service.UnlockUserAsync(Source("ann@example.test", "pw", lockSecret: "invite"), Ct))!.LockSecret);
        Assert.Equal(HttpStatusCode.OK, (await _server.RequestTokenAsync("ann@example.test", "pw")).StatusCode);

        await Service.LockUserAsync(Source("ann@example.test", lockSecret: "again"), Ct);
        // Locking again with a new secret makes the token endpoint answer 400 to the old password.
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.RequestTokenAsync("ann@example.test", "pw")).StatusCode);
        Assert.NotNull(await Service.UnlockUserAsync(Source("ann@example.test", "pw", lockSecret: "again"), Ct));
        // Locking needs a lock secret. A source without one throws.
        await Assert.ThrowsAsync<ArgumentException>(() => Service.LockUserAsync(Source("ann@example.test"), Ct));

        await Service.DeactivateAsync(user, Ct);
        Assert.True((await ReadAsync(user.UserId)).Deactivated);
    }

    [Fact]
    public async Task GetOrCreateFindsKnownSourcesAndMovesAChangedGuidToANewRecord()
    {
        var ann = await UserAsync("ann");
        var timeline = await Timelines.SaveTimelineAsync(new Timeline { TimelineKey = "t", OwnerId = ann.UserId, DeviceName = "PC" }, Ct);

        // A known source resolves to the stored user by name.
        Assert.Equal(ann.UserId, (await Service.GetOrCreateUserAsync(Source("ann"), Ct)).User!.UserId);
        // An unknown source is not created. The result carries a null User.
        Assert.Null((await Service.GetOrCreateUserAsync(Source("nobody"), Ct)).User);
        // The batch form silently drops sources that match no user.
        Assert.Equal([ann.UserId], (await Service.GetOrCreateUsersAsync([Source("ann"), Source("nobody")], Ct)).Select(a => a.UserId));

        var moved = Source("ann");
        moved.UserModifiableFields.UserGuid = Guid.NewGuid();
        // A known name with a different GUID produces a new record with a new id rather than
        // updating the old one.
        var result = (await Service.GetOrCreateUserAsync(moved, Ct)).User!;
        Assert.NotEqual(ann.UserId, result.UserId);
        Assert.Equal(moved.UserModifiableFields.UserGuid, result.UserGuid);
        // The existing timeline's owner moves to the new record.
        Assert.Equal(result.UserId, (await Timelines.GetTimelineAsync(timeline.TimelineKey, Ct))!.OwnerId);
        // After the move, the leave service lists an entry under the old user id.
        Assert.Contains(await _server.Resolve<LeaveService>().GetAllAsync(Ct), a => a.UserId == ann.UserId);
        Assert.Equal(result.UserId, (await Service.GetAsync(moved, Ct))!.UserId);
    }

    [Fact]
    public async Task DeleteAndReferenceRemovalTouchOnlyTheirUsers()
    {
        var ann = await UserAsync("ann");
        var bob = await UserAsync("bob");
        // This user is only flagged as deleted and stays in the database until the sweep.
        var carl = await UserAsync("carl", a => a.Deleted = true);
        var gone = await UserAsync("gone");
        // The role lists the flagged user but not the one removed outright, so the sweep must
        // clear a member by its flag.
        await _server.Resolve<ServerRoleDatabase>().SaveAsync(new ServerRole { UserIds = [ann.UserId, bob.UserId, carl.UserId] }, Ct);
        var leaves = _server.Resolve<LeaveService>();
        foreach (var user in new[] { ann, bob, carl, gone })
        {
            // Every user, including both removed ones, gets a leave for today and a device
            // timeline keyed "t" plus the id.
            await leaves.LeaveAsync(user.UserId, DateTime.Today, DateTime.Today, null, null, null, null, true, Ct);
            await Timelines.SaveTimelineAsync(new Timeline { TimelineKey = "t" + user.UserId, OwnerId = user.UserId, DeviceName = "PC" }, Ct);
        }
        // Carl is marked as deleted; the user that was "gone" no longer exists.
        await Users.DeleteAsync(gone.UserId, Ct);
        // A server-wide leave type and list, used to check that removing one user leaves them in
        // place.
        await _server.Resolve<LeaveTypeDatabase>().SaveAsync(new LeaveType { Name = "Holiday" }, Ct);
        await _server.Resolve<TagCombinationListDatabase>().SaveAsync(new TagCombinationList { Name = "l" }, Ct);
        using (var assignments = await _server.Resolve<AssignmentUpdaterFactory>().CreateAsync(Ct))
        {
            assignments.Add(new Assignment(bob.UserId, "t1"));
            assignments.Add(new Assignment(ann.UserId, "t2"));
            await assignments.CommitAsync(Ct);
        }
        // Sorted so the comparisons do not depend on the order the store returns timelines in.
        async Task<int[]> Owners() => (await Timelines.GetTimelinesAsync(Ct)).Select(a => a.OwnerId).Order().ToArray();

        // The sweep drops the flagged user from the role and removes the timelines of both the
        // flagged and the vanished user, keeping ann's and bob's.
        await Service.RemoveAllDeletedUserReferencesAsync(Ct);
        Assert.Equal([ann.UserId, bob.UserId], (await _server.Resolve<ServerRoleDatabase>().GetAllAsync(Ct)).Single().UserIds);
        Assert.Equal([ann.UserId, bob.UserId], await Owners());

        // DeleteAsync runs inside an ambient transaction that the test opens itself.
        using (TransactionContext.Begin())
            await Service.DeleteAsync(bob.UserId, Ct);
        Assert.Null(await ReadAsync(bob.UserId));
        Assert.Equal([ann.UserId], (await _server.Resolve<ServerRoleDatabase>().GetAllAsync(Ct)).Single().UserIds);
        // By now only ann's leave entry remains. Bob's went with the delete, and the removed
        // users' entries are gone as well.
        Assert.Equal([ann.UserId], (await leaves.GetAllAsync(Ct)).Select(a => a.UserId));

        // Without multitenancy the server's leave types and lists stay when one user goes.
        await Service.RemoveAllUserReferences(ann, Ct);
        Assert.Null(await ReadAsync(ann.UserId));
        // By this point bob's timeline is gone too, and ann's now follows, so none is left.
        Assert.Empty(await Owners());
        Assert.Empty(await leaves.GetAllAsync(Ct));
        Assert.Single(await _server.Resolve<LeaveTypeDatabase>().GetAllAsync(Ct));
        Assert.Single(await _server.Resolve<TagCombinationListDatabase>().GetAllAsync(Ct));
        using (var left = await _server.Resolve<AssignmentUpdaterFactory>().CreateAsync(Ct))
            Assert.Equal([new Assignment(bob.UserId, "t1")], left.Assignments);

        // The newest user's id is not given again, also after a restart, so the next user does not
        // inherit the role membership that the delete leaves for the sweep.
        var dave = await UserAsync("dave");
        await _server.Resolve<ServerRoleDatabase>().SaveAsync(new ServerRole { UserIds = [dave.UserId] }, Ct);
        await Service.DeleteUserAsync(dave.UserId, Ct);
        // Restart keeps the same data folder, so only in-memory state is rebuilt before the next
        // user is created.
        _server.Restart();
        var eve = await UserAsync("eve");
        await Service.RemoveAllDeletedUserReferencesAsync(Ct);
        // If the new user reused the deleted id, the sweep would see a live user and keep the
        // leftover membership under that id.
        Assert.DoesNotContain(eve.UserId, (await _server.Resolve<ServerRoleDatabase>().GetAllAsync(Ct)).SelectMany(a => a.UserIds));
    }

    [Fact]
    public async Task PrivateTimelinesAndCustomWorkTimesOfTheUserAreCleared()
    {
        var ann = await UserAsync("ann");
        var device = await Timelines.SaveTimelineAsync(new Timeline { TimelineKey = "device", OwnerId = ann.UserId, DeviceName = "PC" }, Ct);
        var server = await Timelines.SaveTimelineAsync(new Timeline { TimelineKey = "server", OwnerId = ann.UserId }, Ct);
        // Only timelines with a device name count as private. The server timeline stays.
        await Service.DeletePrivateTimelinesAsync(ann.UserId, Ct);
        Assert.Equal([server.TimelineKey], (await Timelines.GetTimelinesAsync(Ct)).Select(a => a.TimelineKey));
        Assert.NotNull(device);

        var settings = _server.Resolve<GlobalAppSettings>();
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync(Ct))
        {
            var list = updater.GetWorkTimeCustomWorkTime();
            // The second entry belongs to another owner id, whether or not such a user exists, to
            // show that only ann's entries are cleared.
            list.Add(new CustomWorkTimeSettings(ann.UserId, null, null));
            list.Add(new CustomWorkTimeSettings(ann.UserId + 1, null, null));
            updater.SetWorkTimeCustomWorkTime(list);
            // Nothing reaches the settings until CommitAsync. The updater is disposed when the
            // using block ends.
            await updater.CommitAsync(Ct);
        }
        await Service.ClearSystemDataAsync(ann.UserId, Ct);
        using var read = await settings.GetUpdaterForGlobalScopeAsync(Ct);
        // Of the two entries, only the one for the other owner remains.
        Assert.Equal([ann.UserId + 1], read.GetWorkTimeCustomWorkTime().Select(a => a.OwnerId));
    }

    [Fact]
    public async Task EmailPrimaryTeamAndMailErrorAreSetWithTheirRefusals()
    {
        var ann = await UserAsync("ann", a => a.LockSecret = "x");
        var bob = await UserAsync("bob", a => a.Password = _server.Resolve<PasswordHasher>().HashPassword("pw"));
        await Service.ChangeUserEmailAsync(bob.UserId, "Bob.Marsh@Example.test", Ct);
        // The new address replaces both Username and UserKey, with its letter case kept.
        Assert.Equal(("Bob.Marsh@Example.test", "Bob.Marsh@Example.test"), ((await ReadAsync(bob.UserId)).Username, (await ReadAsync(bob.UserId)).UserKey));
        Assert.Equal(HttpStatusCode.OK, (await _server.RequestTokenAsync("Bob.Marsh@Example.test", "pw")).StatusCode);
        // Sign-in matches the changed name regardless of letter case.
        Assert.Equal(HttpStatusCode.OK, (await _server.RequestTokenAsync("bob.marsh@example.test", "pw")).StatusCode);
        // An unknown id throws NotFoundException here. SetPrimaryTeamAsync returns null for one,
        // and SetMailErrorAsync throws ArgumentException.
        await Assert.ThrowsAsync<Oblatix.ManicTime.Server.NotFoundException>(() => Service.ChangeUserEmailAsync(99, "x@example.test", Ct));

        // The team id is stored as given, although no team with id 5 exists on this server.
        await Service.SetPrimaryTeamAsync(ann.UserId, 5, Ct);
        Assert.Equal(5, (await ReadAsync(ann.UserId)).PrimaryTeamId);
        Assert.Null(await Service.SetPrimaryTeamAsync(99, 5, Ct));

        await Service.SetMailErrorAsync(ann.UserId, "bounced", Ct);
        Assert.Equal("bounced", (await ReadAsync(ann.UserId)).MailError);
        // A mail error is accepted for a user that still has a lock secret but refused for one
        // with a password and no lock secret.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.SetMailErrorAsync(bob.UserId, "bounced", Ct));
        await Assert.ThrowsAsync<ArgumentException>(() => Service.SetMailErrorAsync(99, "bounced", Ct));
    }

    [Fact]
    public async Task ForgottenPasswordMailCarriesTheTokenThatResetsThePassword()
    {
        using var sink = new SmtpSink();
        // A second server for this test only, sending mail to the local sink's port and given a
        // support address. Its services are resolved from it, not from _server.
        using var server = new TestServer("--Mail:Port=" + sink.Port, "--HelpAndSupport:SupportEmail=help@example.test");
        var users = server.Resolve<IUserDatabase>();
        var service = server.Resolve<UserService>();
        var ann = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "ann", "ann", "Ann", "ann@example.test"), Ct);

        await service.ForgetPasswordAsync(Source("ann"), Ct);
        // Exactly one message must have reached the sink. It is parsed as ASCII text.
        var mail = MimeMessage.Load(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(sink.Messages.Single())));
        Assert.Equal("ann@example.test", mail.To.Mailboxes.Single().Address);
        Assert.Contains("help@example.test", mail.HtmlBody);
        // The reset token is the word that follows the fixed phrase in the HTML body. If the
        // phrase is missing, the result is an empty string and the resets below fail.
        var token = Regex.Match(mail.HtmlBody, @"your reset code is (\w+)").Groups[1].Value;
        // The notification record for the mail shows no send error.
        Assert.Null((await server.Resolve<NotificationService>().GetAllAsync(Ct)).Single().Error);

        Assert.Null(await service.ResetPasswordAsync(Source("ann", "pw", resetSecret: "wrong"), Ct));
        // The token from the mail resets the password, and the new password signs in.
        Assert.NotNull(await service.ResetPasswordAsync(Source("ann", "pw", resetSecret: token), Ct));
        Assert.Equal(HttpStatusCode.OK, (await server.RequestTokenAsync("ann", "pw")).StatusCode);
        // A token works only once. A second reset with it returns null.
        Assert.Null(await service.ResetPasswordAsync(Source("ann", "pw2", resetSecret: token), Ct));
        // The hard reset needs no secret and replaces the password directly.
        await service.ResetPasswordHardAsync(Source("ann", "pw3"), Ct);
        Assert.Equal(HttpStatusCode.OK, (await server.RequestTokenAsync("ann", "pw3")).StatusCode);
        Assert.NotNull(ann);
    }

    [Fact]
    public async Task ResetsOlderThanADayAreCleared()
    {
        // Both dates use local time. The threshold between them is one day, so 1.5 days is past it
        // and 0.5 days is not.
        var old = await UserAsync("old", a => { a.PasswordResetSecret = "s"; a.PasswordResetDate = DateTime.Now.AddDays(-1.5); });
        var recent = await UserAsync("recent", a => { a.PasswordResetSecret = "s"; a.PasswordResetDate = DateTime.Now.AddDays(-0.5); });
        await Service.RemoveAllExpiredPasswordResetsAsync(Ct);
        Assert.Null((await ReadAsync(old.UserId)).PasswordResetSecret);
        Assert.Equal("s", (await ReadAsync(recent.UserId)).PasswordResetSecret);
    }

    [Fact]
    public async Task AllowedOperationsForOneAndSeveralUsersFollowTheRules()
    {
        var me = await UserAsync("me");
        var ann = await UserAsync("ann", a => a.LockSecret = "x");
        // The bulk call returns a map keyed by user id. The caller is me.
        var all = await ((IUserService)Service).GetAllowedOperationsAsync([me, ann], me.UserId, Ct);
        // Users may not delete themselves, but a locked user can be unlocked by someone else.
        Assert.DoesNotContain(ServerUserOperation.Delete, all[me.UserId]);
        Assert.Contains(ServerUserOperation.Unlock, all[ann.UserId]);
        Assert.Equal(all[ann.UserId], await Service.GetAllowedOperationsAsync(ann, me.UserId, Ct));
        Assert.True(await Service.CheckAllowedOperationsAsync(ann, me.UserId, ServerUserOperation.Delete, Ct));
        Assert.False(await Service.CheckAllowedOperationsAsync(me, me.UserId, ServerUserOperation.Delete, Ct));

        // The builder takes the user type, the acting user's id (1) and a flag. The target user
        // below has id 2, so it is someone else.
        var own = new UserAllowedOperationsBuilder("ManicTime", 1, true);
        var user = ServerUser.CreateNew("ManicTime", "u", "u", "U", null).With(a => a.UserId = 2);
        // Order sorts by enum value, so every expected array is written in that value order.
        Assert.Equal(
            [ServerUserOperation.Lock, ServerUserOperation.Deactivate, ServerUserOperation.Delete, ServerUserOperation.ChangeEmail, ServerUserOperation.SetPrimaryTeam,
             ServerUserOperation.ResetPassword, ServerUserOperation.ForgetPassword, ServerUserOperation.ClearSystemData, ServerUserOperation.DeletePrivateTimelines],
            own.Build(user).Order());
        // When the target is the acting user, only team, system-data and private-timeline
        // operations are left, once the three account operations are filtered out.
        Assert.Equal([ServerUserOperation.SetPrimaryTeam, ServerUserOperation.ClearSystemData, ServerUserOperation.DeletePrivateTimelines],
            own.Build(user.With(a => a.UserId = 1)).Where(a => a is not ServerUserOperation.ChangeEmail and not ServerUserOperation.ResetPassword and not ServerUserOperation.ForgetPassword).Order());
        // A built-in user is marked IsLastAdmin and cannot be deleted.
        Assert.Contains(ServerUserOperation.IsLastAdmin, own.Build(user.With(a => a.IsBuiltIn = true)));
        Assert.DoesNotContain(ServerUserOperation.Delete, own.Build(user.With(a => a.IsBuiltIn = true)));
        // With the flag false, an archived user offers only Delete, together with the Disabled
        // marker.
        Assert.Equal([ServerUserOperation.Delete, ServerUserOperation.Disabled],
            new UserAllowedOperationsBuilder("ManicTime", 1, false).Build(user.With(a => a.Archived = true)).Order());
        // A builder for the OpenIdConnect type offers no password reset.
        Assert.DoesNotContain(ServerUserOperation.ResetPassword, new UserAllowedOperationsBuilder("OpenIdConnect", 1, true).Build(user));
        // With the Windows type on both builder and user, ChangeEmail is still offered.
        Assert.Contains(ServerUserOperation.ChangeEmail, new UserAllowedOperationsBuilder("Windows", 1, true).Build(user.With(a => a.UserType = "Windows")));
    }

    [Fact]
    public async Task DuplicateUsernamesAreRenamed()
    {
        var first = await UserAsync("dup");
        // The names differ only in case, and the second user also gets its own user key.
        var second = await UserAsync("DUP", a => a.UserKey = "other");
        await Service.RenameDuplicateUsernames(Ct);
        Assert.Equal("dup", (await ReadAsync(first.UserId)).Username);
        // The first user keeps the name, and the second is renamed with "_old" appended.
        Assert.Equal("DUP_old", (await ReadAsync(second.UserId)).Username);
    }

    private async Task<int[]> VisibleAsync(TestServer server, ServerUser user, int[] filter)
    {
        var token = await server.Resolve<UserContextAccessor>().CreateTokenAsync(user, Ct);
        // The scope must stay open until the query's await finishes, so the return sits inside the
        // using block.
        using (server.Resolve<IUserContextScopeFactory>().Create(new UserContext(user, token, SettingsScopes.User(user.UserId))))
            return (await server.Resolve<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(filter, Ct)).Select(a => a.UserId).Order().ToArray();
    }

    [Fact]
    public async Task VisibleUsersFollowViewUsersTeamsAndMultitenancy()
    {
        var viewer = await UserAsync("viewer");
        var lead = await UserAsync("lead");
        var member = await UserAsync("member");
        var plain = await UserAsync("plain");
        await _server.Resolve<ServerRoleDatabase>().SaveAsync(new ServerRole { Operations = [Operation.ViewUsers], UserIds = [viewer.UserId] }, Ct);
        await _server.Resolve<TeamDatabase>().SaveAsync(new Team
        {
            Members = [new TeamMember { User = lead, Operations = [Operation.ViewUsers] }, new TeamMember { User = member }, new TeamMember { User = plain }]
        }, Ct);

        // Four is every user, since this server has no built-in administrator.
        Assert.Equal(4, (await VisibleAsync(_server, viewer, null)).Length);
        // A team member holding ViewUsers sees their whole team, including themselves, but not
        // users outside it.
        Assert.Equal([lead.UserId, member.UserId, plain.UserId], await VisibleAsync(_server, lead, null));
        // A team member without ViewUsers sees only themselves.
        Assert.Equal([plain.UserId], await VisibleAsync(_server, plain, null));
        Assert.Equal([plain.UserId], await VisibleAsync(_server, plain, [plain.UserId]));
        // A null filter means no filter, while an empty array matches nobody.
        Assert.Empty(await VisibleAsync(_server, viewer, []));

        using var tenants = new TestServer("--MultitenancyEnabled=true");
        var tenant = await tenants.Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", "t", "t", "T", null), Ct);
        // With multitenancy enabled, a single user on the server sees only themselves.
        Assert.Equal([tenant.UserId], await VisibleAsync(tenants, tenant, null));
    }
}
