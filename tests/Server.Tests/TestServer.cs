/*
 * Runs the real web server in-process for integration tests, in a fresh temporary folder with its
 * own data and log directories, listening on a loopback address whose port the operating system
 * picks. The constructor builds the startup arguments, then Start turns them into a controller and
 * reads back the bound Url and the service provider. Tests reach internal services through Resolve
 * and HTTP endpoints through Client or SignInAsync. Stop and Restart tear down and rebuild only
 * in-memory state. Restart reuses the same folder and arguments, so stored data survives it.
 */
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Server.Shell;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>Starts the real server the way Program does, on 127.0.0.1 port 0, in a temporary folder.</summary>
public sealed class TestServer : IDisposable
{
    public const string AdminName = "admin";
    public const string AdminPassword = "Admin-Passw0rd!";

    private WebHostController _controller;

    /// <summary>
    /// Sets the four key values once per process, before the first instance exists, so every server
    /// in the run, restarts included, sees the same keys. A restarted server therefore still reads
    /// data written before the restart.
    /// </summary>
    static TestServer()
    {
        Environment.SetEnvironmentVariable("Server_TripleDesKey", RandomText(24));
        Environment.SetEnvironmentVariable("Server_TripleDesIv", RandomText(8));
        Environment.SetEnvironmentVariable("Server_XmlEncryptionKey", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        Environment.SetEnvironmentVariable("Server_XmlEncryptionIv", Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)));
    }

    /// <summary>
    /// Each call makes a new uniquely named subfolder, so parallel or repeated instances never
    /// share data.
    /// </summary>
    public TestServer(params string[] settings) : this(Directory.CreateTempSubdirectory("server-test"), settings)
    {
    }

    public TestServer(DirectoryInfo folder, params string[] settings)
    {
        Folder = folder.FullName;
        // Extra settings come after the defaults, so a caller can repeat a key to replace a
        // default. UserServiceTests passes an empty AdministratorUsername this way.
        Arguments = new[]
        {
            "--DataDir=" + DataDir, "--LogsDir=" + Path.Combine(Folder, "Logs"), "--Url=http://127.0.0.1:0",
            "--AdministratorUsername=" + AdminName, "--AdministratorPassword=" + AdminPassword,
        }.Concat(settings).ToArray();
        Start();
    }

    public string Folder { get; }
    public string[] Arguments { get; }
    public string DataDir => Path.Combine(Folder, "Data");
    public string LogFile => Path.Combine(Folder, "Logs", "Server.log");
    public string Url { get; private set; }
    public IServiceProvider Services { get; private set; }
    public HttpClient Client { get; private set; }
    /// <summary>
    /// Reads the whole log file on every access, so each read sees what has been written so far.
    /// </summary>
    public string Log => File.ReadAllText(LogFile);

    public T Resolve<T>() => Services.GetRequiredService<T>();

    public Task<HttpResponseMessage> RequestTokenAsync(string username, string password) =>
        Client.PostAsync("api/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = username, ["password"] = password,
        }));

    /// <summary>A client that carries the bearer token of the signed-in user.</summary>
    public async Task<HttpClient> SignInAsync(string username = AdminName, string password = AdminPassword)
    {
        var response = await RequestTokenAsync(username, password);
        response.EnsureSuccessStatusCode();
        // Throws if the response body has no accessToken property. A failed sign-in has already
        // thrown on the line before.
        var token = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("accessToken").GetString();
        // Every call returns a new client that the caller owns and must dispose.
        var client = new HttpClient { BaseAddress = new Uri(Url) };
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    private void Start()
    {
        var arguments = new ServerStartupArguments(Arguments);
        _controller = Program.CreateController(arguments, GlobalAppSettings.Create(arguments.ConfigurationArguments));
        // Port 0 in the arguments only asks for a free port. The returned Url carries the port
        // actually bound, which Client and SignInAsync rely on.
        Url = _controller.Initialize<Startup>(arguments, [], start: true);
        // Reads the controller's private _serviceProvider field by reflection. If no such field
        // exists, GetField returns null and the null-forgiving access throws.
        Services = (IServiceProvider)typeof(WebHostController).GetField("_serviceProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_controller);
        Client = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public void Restart()
    {
        Stop();
        Start();
    }

    public void Stop()
    {
        Client?.Dispose();
        // Stop comes before Shutdown. Clearing the field afterwards makes a second Stop or Dispose
        // leave the controller alone.
        _controller?.Stop("test");
        _controller?.Shutdown();
        _controller = null;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Hex encoding doubles the length, and the slice keeps the first half. For example, 24 random
    /// bytes give 48 hex characters, cut to 24.
    /// </summary>
    private static string RandomText(int length) => Convert.ToHexString(RandomNumberGenerator.GetBytes(length))[..length];
}
