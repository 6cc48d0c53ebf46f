/*
 * Runs the application's startup services as one ordered group. StartAllServicesAsync starts them
 * one after another in the order they were registered, and StopAllServicesAsync stops them in the
 * opposite order under a shared time limit. The storage service opens the JSON store and hands it
 * to the global settings, then takes it away again on stopping.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.StartupServices;

public interface IStartupService
{
    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

/// <summary>Starts the startup services in their registration order (storage first) and stops them in reverse.</summary>
public class StartupServiceController(IEnumerable<IStartupService> services)
{
    /// <summary>
    /// Copied once into an array, so the stop order is always the exact reverse of the start order.
    /// </summary>
    private readonly IStartupService[] _services = services.ToArray();

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        // Each start is awaited before the next begins; an exception ends the loop, and the
        // services after it are not started.
        foreach (var service in _services)
            await service.StartAsync(cancellationToken);
    }

    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The linked token is cancelled when the caller cancels or when the timeout below passes.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One timeout covers all the stops together, not each service in turn: with 5 seconds and
        // a first stop taking 4, the rest share the last second.
        timeoutSource.CancelAfter(timeout);
        foreach (var service in _services.Reverse())
            await service.StopAsync(timeoutSource.Token);
    }
}

/// <summary>Opens (and creates) the server database in the data folder.</summary>
public class StorageConfigurationStartupService(GlobalAppSettings settings, JsonStore store) : IStartupService
{
    public static string DefaultProviderName { get; set; } = "SQLite";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (DefaultProviderName != "SQLite")
            throw new NotSupportedException("Storage provider '" + DefaultProviderName + "' is not supported.");
        // The path is logged before Open, so the log names the file even when opening throws.
        ApplicationLog.WriteInfo("Database: {0}", store.Path);
        store.Open();
        // The store is given to the settings only after Open has returned, so settings never hold
        // a store that has not been opened.
        settings.Store = store;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The settings drop the store first, then every pooled SQLite connection is cleared so its
        // open file handles are released.
        settings.Store = null;
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        return Task.CompletedTask;
    }
}
