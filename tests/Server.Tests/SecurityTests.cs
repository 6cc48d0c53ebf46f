/*
 * Exercises sign-in and authorization on a running test server. It checks which users are given a
 * token and what an unauthenticated request receives. It also checks that screenshots settings,
 * the setup deployment file and the user check each need their own operation, so a user who can
 * only view users is refused. Users are written straight into the user database with hashed
 * passwords, and a role is added only when operations are given.
 */
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class SecurityTests
{
    /// <summary>
    /// The key is the lower-cased username, and each user with operations gets a role of its own
    /// named "r".
    /// </summary>
    private static async Task<ServerUser> AddUserAsync(TestServer server, string username, string password, string lockSecret = null, params Operation[] operations)
    {
        var user = await server.Resolve<IUserDatabase>().SaveAsync(new ServerUser
        {
            UserType = "ManicTime", UserKey = username.ToLowerInvariant(), Username = username, DisplayName = username,
            Password = server.Resolve<PasswordHasher>().HashPassword(password), LockSecret = lockSecret,
        }, default);
        // With no operations, no role is written, so the user holds no operations at all.
        if (operations.Length > 0)
            await server.Resolve<ServerRoleDatabase>().SaveAsync(new ServerRole { Name = "r", Operations = operations, UserIds = [user.UserId] }, default);
        return user;
    }

    private static async Task<JObject> GetJsonAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        // The status is checked before parsing, so a refused request fails with its status code
        // rather than a JSON parse error.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OnlyActiveUsersWithTheRightPasswordSignIn()
    {
        using var server = new TestServer();
        var user = await AddUserAsync(server, "Plain", "pw");
        await AddUserAsync(server, "Locked", "pw", lockSecret: "secret");
        // UserId 0 makes SaveAsync insert a new deactivated user with its own key, and the Plain
        // record stays as it was.
        await server.Resolve<IUserDatabase>().SaveAsync(user.With(a => a.Deactivated = true).With(a => { a.UserId = 0; a.UserKey = "deactivated"; }), default);

        // Signing in as "ADMIN" succeeds because user keys are matched ignoring case.
        Assert.Equal(HttpStatusCode.OK, (await server.RequestTokenAsync("ADMIN", TestServer.AdminPassword)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.RequestTokenAsync("plain", "pw")).StatusCode);
        // A wrong password, an unknown name, a user with a lock secret and a deactivated user are
        // all answered with BadRequest, not Unauthorized.
        foreach (var (name, password) in new[] { ("admin", "wrong"), ("nobody", "pw"), ("locked", "pw"), ("deactivated", "pw") })
            Assert.Equal(HttpStatusCode.BadRequest, (await server.RequestTokenAsync(name, password)).StatusCode);
    }

    [Fact]
    public async Task WithoutTokenTheAnswerLinksToTheTokenEndpointInTheAcceptedMediaType()
    {
        using var server = new TestServer();
        var request = new HttpRequestMessage(HttpMethod.Get, "ui-api/screenshotsSettings");
        // The refusal comes back in the media type the request accepts; the plain request at the
        // end gets application/json.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/json"));
        var response = await server.Client.SendAsync(request);

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("text/json", response.Content.Headers.ContentType!.MediaType);
        // The body carries a links array whose first entry names the token relation and the token
        // endpoint's full URL.
        var link = JObject.Parse(await response.Content.ReadAsStringAsync())["links"]![0]!;
        Assert.Equal("manictime/token", (string)link["rel"]);
        Assert.Equal(server.Url + "/api/token", (string)link["href"]);

        var plain = await server.Client.GetAsync("ui-api/screenshotsSettings");
        Assert.Equal("application/json", plain.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task ScreenshotsSettingsAreSavedKeptAfterRestartAndNeedTheirOperation()
    {
        using var server = new TestServer();
        var admin = await server.SignInAsync();
        // Before any change, screenshots are off and the folder is Screenshots under the data
        // folder.
        var initial = await GetJsonAsync(admin, "ui-api/screenshotsSettings");
        Assert.False((bool)initial["enabled"]);
        Assert.Equal(Path.Combine(server.DataDir, "Screenshots"), (string)initial["dir"]);

        var dir = Path.Combine(server.Folder, "shots");
        Assert.True((await admin.PostAsync($"ui-api/screenshotsSettings?screenshotsEnabled=true&path={dir}&isPathDefault=false&daysLimitValue=30", null)).IsSuccessStatusCode);
        // This post sends only the enabled flag, and the check after the restart shows the folder
        // and day limit from the first post are kept.
        Assert.True((await admin.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null)).IsSuccessStatusCode);
        server.Restart();
        admin = await server.SignInAsync();
        var saved = await GetJsonAsync(admin, "ui-api/screenshotsSettings");
        // daysLimitValue posted as 30 reads back as keepDays.
        Assert.Equal((false, dir, 30), ((bool)saved["enabled"], (string)saved["dir"], (int)saved["keepDays"]));

        await AddUserAsync(server, "viewer", "pw", null, Operation.ViewUsers);
        var viewer = await server.SignInAsync("viewer", "pw");
        // Both reading and changing are refused for a user who can only view users.
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true", null)).StatusCode);
    }

    [Fact]
    public async Task SetupHandsOutTheValidatedDeploymentFile()
    {
        using var server = new TestServer();
        var admin = await server.SignInAsync();
        // With no deployment configured, GET has nothing to return, yet POST still builds a file
        // with the server's own URL and an override set to forbid.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("ui-api/setup")).StatusCode);

        var file = await admin.PostAsync("ui-api/setup", null);
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", file.Content.Headers.ContentDisposition!.ToString());
        Assert.Equal(
            new JObject { ["server"] = new JObject { ["url"] = server.Url }, ["_override"] = "forbid" },
            JObject.Parse(await file.Content.ReadAsStringAsync()));

        // An https URL is handed out as set, while an ftp URL is rejected with BadRequest when
        // read.
        await SetDeploymentAsync(server, new DeploymentFileDto { Server = new ClientSettingsServerDto { Url = "https://time.example" } });
        Assert.Equal("https://time.example", (string)(await GetJsonAsync(admin, "ui-api/setup"))["server"]!["url"]);
        await SetDeploymentAsync(server, new DeploymentFileDto { Server = new ClientSettingsServerDto { Url = "ftp://time.example" } });
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("ui-api/setup")).StatusCode);

        // The file carries the server password: a user without the setup operation gets none of it.
        await AddUserAsync(server, "viewer", "pw", null, Operation.ViewUsers);
        var viewer = await server.SignInAsync("viewer", "pw");
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsync("ui-api/setup", null)).StatusCode);
    }

    /// <summary>
    /// Writes the deployment straight into the global settings, bypassing the UI, so the GET calls
    /// above test only the check made on reading.
    /// </summary>
    private static async Task SetDeploymentAsync(TestServer server, DeploymentFileDto deployment)
    {
        using var updater = await server.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        updater.Set("Deployment", deployment);
        await updater.CommitAsync();
    }

    [Fact]
    public async Task CheckUserVerifiesOnlyExistingUnlockedUsers()
    {
        using var server = new TestServer();
        await AddUserAsync(server, "Locked", "pw", lockSecret: "secret");
        var admin = await server.SignInAsync();
        // Returns the raw response body, which is "1" or "0".
        async Task<string> Check(string name) => await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=" + name);

        // "1" only for an existing user found ignoring case who has no lock secret; locked,
        // unknown and empty names all give "0".
        Assert.Equal("1", await Check("ADMIN"));
        Assert.Equal("0", await Check("locked"));
        Assert.Equal("0", await Check("nobody"));
        Assert.Equal("0", await Check(""));

        await AddUserAsync(server, "viewer", "pw", null, Operation.ViewUsers);
        var viewer = await server.SignInAsync("viewer", "pw");
        // The check itself needs the setup operation, whatever the name asked about.
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("ui-api/setup/checkUser?clientUsername=admin")).StatusCode);
    }
}
