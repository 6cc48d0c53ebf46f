using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The base configuration (appsettings.json beside the binary, then environment variables with the
/// prefix "Server_", then the command line) under the values stored in the server database by scope.
/// </summary>
public class GlobalAppSettings
{
    public const string GlobalScope = "Global";
    private const string SettingsTable = "Settings";

    public GlobalAppSettings(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    /// <summary>Set when the storage starts; until then only the base configuration is read.</summary>
    public JsonStore? Store { get; set; }

    public static GlobalAppSettings Create(string[] commandLine) =>
        new(new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables("Server_")
            .AddCommandLine(commandLine)
            .Build());

    private static readonly AsyncLocal<SettingsScope?> s_currentScope = new();

    /// <summary>The settings scope of the user the current flow acts for, if any.</summary>
    public static SettingsScope? CurrentScope
    {
        get => s_currentScope.Value;
        set => s_currentScope.Value = value;
    }

    public ServerSettings Server => new(GetSnapshot().Get<HelpAndSupport?>("HelpAndSupport") ?? new HelpAndSupport());

    public IGlobalAppSettingsSnapshot GetSnapshot() => new GlobalAppSettingsSnapshot(Configuration, ReadStored(GlobalScope));

    /// <summary>The global scope's snapshot, the same as GetSnapshot; the callers pass (null, false) and the arguments change nothing.</summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(object? ignored, bool ignoredFlag) => GetSnapshot();

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IGlobalAppSettingsUpdater>(new GlobalAppSettingsUpdater(this, GlobalScope));

    /// <summary>The updater of the current user's scope (the global one when no user is set).</summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IGlobalAppSettingsUpdater>(new GlobalAppSettingsUpdater(this, CurrentScope?.ToString() ?? GlobalScope));

    /// <summary>The updater of the most specific of the scopes.</summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, object? options, CancellationToken cancellationToken) =>
        Task.FromResult<IGlobalAppSettingsUpdater>(new GlobalAppSettingsUpdater(this, scopes.Last().ToString()));

    internal Dictionary<string, string> ReadStored(string scope) =>
        Store?.Get<Dictionary<string, string>>(SettingsTable, scope) ?? new Dictionary<string, string>();

    internal void WriteStored(string scope, Dictionary<string, string> values) =>
        (Store ?? throw new InvalidOperationException("The storage has not started.")).Put(SettingsTable, scope, values);
}

public interface IGlobalAppSettingsSnapshot
{
    T Get<T>(string key);
}

internal class GlobalAppSettingsSnapshot(IConfiguration configuration, IReadOnlyDictionary<string, string> stored) : IGlobalAppSettingsSnapshot
{
    public T Get<T>(string key)
    {
        // Today always comes from the system clock: it feeds an expiry check.
        if (key == "dateNow" && typeof(T) == typeof(DateOnly))
            return (T)(object)DateOnly.FromDateTime(DateTime.Now);
        if (stored.TryGetValue(key, out var json))
            return JsonConvert.DeserializeObject<T>(json)!;
        return configuration.GetSection(key).Get<T>()!;
    }
}

public interface IGlobalAppSettingsUpdater : IDisposable
{
    T? Get<T>(string key);
    void Set<T>(string key, T value);
    void Delete(string key);
    IEnumerable<string> GetAllRootKeys();
    Task CommitAsync(CancellationToken cancellationToken = default);

    /// <summary>Drops the user's e-mail report subscriptions and the ones that have expired.</summary>
    void CollectUserEmailReportGarbage(int userId, ILogger logger, TimeProvider timeProvider);
}

public record EmailReportSubscription(int UserId, string ReportName, DateTime? ExpiresOn);

public record ServerSettings(HelpAndSupport HelpAndSupport);

/// <summary>The help-and-support block of the mails ("HelpAndSupport" setting).</summary>
public class HelpAndSupport
{
    public string? LogoUrl { get; set; }
    public string? SupportPhoneNumber { get; set; }
    public string? SupportWebsite { get; set; }
    public string? SupportEmail { get; set; }

    public bool IsLogoUrlFound() => !string.IsNullOrEmpty(LogoUrl);

    public bool CanShowContactInformation() =>
        !string.IsNullOrEmpty(SupportPhoneNumber) || !string.IsNullOrEmpty(SupportWebsite) || !string.IsNullOrEmpty(SupportEmail);

    public bool IsConfigurationValid() => IsLogoUrlFound() || CanShowContactInformation();
}

internal class GlobalAppSettingsUpdater : IGlobalAppSettingsUpdater
{
    private readonly GlobalAppSettings _settings;
    private readonly string _scope;
    private readonly Dictionary<string, string> _values;

    public GlobalAppSettingsUpdater(GlobalAppSettings settings, string scope)
    {
        _settings = settings;
        _scope = scope;
        _values = settings.ReadStored(scope);
    }

    public T? Get<T>(string key) => _values.TryGetValue(key, out var json) ? JsonConvert.DeserializeObject<T>(json) : default;

    public void Set<T>(string key, T value) => _values[key] = JsonConvert.SerializeObject(value);

    public void Delete(string key) => _values.Remove(key);

    public IEnumerable<string> GetAllRootKeys() => _values.Keys.ToArray();

    public Task CommitAsync(CancellationToken cancellationToken = default)
    {
        _settings.WriteStored(_scope, _values);
        return Task.CompletedTask;
    }

    public void CollectUserEmailReportGarbage(int userId, ILogger logger, TimeProvider timeProvider)
    {
        var now = timeProvider.GetUtcNow().UtcDateTime;
        var subscriptions = Get<List<EmailReportSubscription>>("EmailReports");
        if (subscriptions == null) return;
        var removed = subscriptions.RemoveAll(a => a.UserId == userId || a.ExpiresOn < now);
        Set("EmailReports", subscriptions);
        logger.LogInformation("Removed {Count} e-mail report subscriptions", removed);
    }

    public void Dispose()
    {
    }
}

public static class GlobalAppSettingsSnapshotExtensions
{
    public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => Path.GetFullPath(snapshot.Get<string>("DataDir"));

    public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot) => Path.GetFullPath(snapshot.Get<string>("LogsDir"));

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DateTime?>("MinActivityDate");

    public static string Url(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("Url");

    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("MultitenancyEnabled");
}
