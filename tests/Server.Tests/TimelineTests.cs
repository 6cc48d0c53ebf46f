/*
 * Tests merging a device timeline into its owner's server tag timeline, which is the owner's
 * timeline with no device name. They cover the tags that result, the removal of the source and
 * every refusal case. A further test covers the text ErrorHelper builds for timeline errors. Each
 * test instance starts its own TestServer and disposes it, and users act through a user-context
 * scope that the caller opens around the service call.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public sealed class TimelineTests : IDisposable
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets an empty server of its
    /// own.
    /// </summary>
    private readonly TestServer _server = new();

    private ITimelineService Timelines => _server.Resolve<ITimelineService>();
    private IUserDatabase Users => _server.Resolve<IUserDatabase>();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Each call with operations saves a separate role holding just this user. Without operations
    /// the user has no role at all.
    /// </summary>
    private async Task<ServerUser> UserAsync(string name, params Operation[] operations)
    {
        var user = await Users.SaveAsync(new ServerUser { Username = name, DisplayName = name + " D" }, Ct);
        if (operations.Length > 0)
            await _server.Resolve<ServerRoleDatabase>().SaveAsync(new ServerRole { Operations = operations, UserIds = [user.UserId] }, Ct);
        return user;
    }

    // The scope is created by the caller: a context set inside an async method ends with it.
    private async Task<UserContext> SignedInAsync(ServerUser user) =>
        new(user, await _server.Resolve<UserContextAccessor>().CreateTokenAsync(user, Ct), SettingsScopes.User(user.UserId));

    /// <summary>
    /// A null device makes a server timeline, the merge target. The "N" format gives a 32-digit hex
    /// key with no dashes. Every tag runs from now to one hour later.
    /// </summary>
    private Task<Timeline> TimelineAsync(ServerUser owner, string? device, string type = "Tags", params string[] tags) =>
        Timelines.SaveTimelineAsync(new Timeline
        {
            TimelineKey = Guid.NewGuid().ToString("N"), OwnerId = owner.UserId, DeviceName = device, Schema = new() { Type = new(type) },
            Tags = tags.Select(a => new Tag(a, DateTime.UtcNow, DateTime.UtcNow.AddHours(1))).ToList()
        }, Ct);

    /// <summary>
    /// Keys come in the order GetTimelinesAsync returns them, and the assertion in the refusal test
    /// compares them in that order.
    /// </summary>
    private async Task<string[]> KeysAsync() => (await Timelines.GetTimelinesAsync(Ct)).Select(a => a.TimelineKey).ToArray();

    [Fact]
    public async Task MergeCopiesTheTagsIntoTheServerTagTimelineAndDeletesTheSource()
    {
        var alice = await UserAsync("alice", Operation.EditTimelines);
        var target = await TimelineAsync(alice, null, "Tags", "old");
        var source = await TimelineAsync(alice, "Laptop", "Tags", "a", "b");
        using (_server.Resolve<IUserContextScopeFactory>().Create(await SignedInAsync(alice)))
            await _server.Resolve<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(source.TimelineKey, Ct);

        var merged = await Timelines.GetTimelineAsync(target.TimelineKey, Ct);
        // The target's own tag stays first, and the source's tags are appended in their order.
        Assert.Equal(["old", "a", "b"], merged!.Tags.Select(a => a.Name));
        // The tag that was already on the target stays Manual, while the tags merged in come out
        // as Automatic.
        Assert.Equal([TagMode.Manual, TagMode.Automatic, TagMode.Automatic], merged.Tags.Select(a => a.Mode));
        // A successful merge deletes the source timeline.
        Assert.Null(await Timelines.GetTimelineAsync(source.TimelineKey, Ct));
    }

    [Fact]
    public async Task MergeRefusesCallerWithoutEditTimelinesUnknownSourceMissingTargetAndItself()
    {
        var alice = await UserAsync("alice", Operation.EditTimelines);
        var bob = await UserAsync("bob");
        var target = await TimelineAsync(alice, null);
        var bobs = await TimelineAsync(bob, "Pc", "Tags", "x");
        var merge = _server.Resolve<MyTimelinesControllerService>();
        var scopes = _server.Resolve<IUserContextScopeFactory>();

        // Without EditTimelines the merge is refused, even for the caller's own timeline.
        using (scopes.Create(await SignedInAsync(bob)))
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => merge.MergeTimelineIntoServerTagTimelineAsync(bobs.TimelineKey, Ct));
        using (scopes.Create(await SignedInAsync(alice)))
        {
            await Assert.ThrowsAsync<NotFoundException>(() => merge.MergeTimelineIntoServerTagTimelineAsync("unknown", Ct));
            // The target is looked up by the source timeline's owner, not by the caller. The other
            // user has no server tag timeline, so the merge fails and the message names that
            // owner's id.
            var error = await Assert.ThrowsAsync<OperationValidationException>(() => merge.MergeTimelineIntoServerTagTimelineAsync(bobs.TimelineKey, Ct));
            Assert.Equal($"Server tag timeline for user {bob.UserId} not found!", error.Message);
            // Passing the server tag timeline itself as the source resolves to the same timeline
            // as the target, and that is refused.
            error = await Assert.ThrowsAsync<OperationValidationException>(() => merge.MergeTimelineIntoServerTagTimelineAsync(target.TimelineKey, Ct));
            Assert.Equal("Cannot merge same timeline!", error.Message);
        }
        // None of the refused merges deleted anything, so both timelines remain.
        Assert.Equal([target.TimelineKey, bobs.TimelineKey], await KeysAsync());
    }

    [Fact]
    public async Task ErrorMessageNamesKeyOwnerDeviceAndSchemaTypeOfAKnownTimeline()
    {
        var alice = await UserAsync("alice");
        var timeline = await TimelineAsync(alice, "Laptop", "ComputerUsage");
        var helper = _server.Resolve<ErrorHelper>();
        var ex = new Exception("boom");

        // For a known key the message lists the key, the owner's display name, the device and the
        // schema type, then ex.ToString().
        Assert.Equal($"Error on timeline {timeline.TimelineKey}, alice D, Laptop, ComputerUsage. {ex}",
            await helper.CreateTimelineErrorMessageAsync(ex, timeline.TimelineKey, Ct));
        // An unknown key leaves only the key before the exception text.
        Assert.Equal($"Error on timeline nope. {ex}", await helper.CreateTimelineErrorMessageAsync(ex, "nope", Ct));
    }
}
