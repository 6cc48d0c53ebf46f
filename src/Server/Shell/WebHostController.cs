/*
 * Owns the server's web host lifetime. Initialize must run exactly once before anything else. It
 * prepares directories, builds the dependency container, and resolves the web host and
 * startup-service controller into fields, optionally starting the host. Start, used by the Windows
 * service, starts the host prepared by Initialize. Stop tears everything down in order: stop the
 * host, dispose it, stop startup services, then stop profiling. Each step is isolated so a failure
 * in one does not skip the others.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell;

public class WebHostController
{
    public WebHostController(
        GlobalAppSettings appSettings,
        FileLoggerWriter fileLoggerWriter,
        Func<TimeSpan> getAppTime)
    {
        _appSettings = appSettings;
        _fileLoggerWriter = fileLoggerWriter;
        _getAppTime = getAppTime;
    }

    private readonly GlobalAppSettings _appSettings;
    private readonly FileLoggerWriter _fileLoggerWriter;
    private readonly Func<TimeSpan> _getAppTime;

    /// <summary>
    /// Set by Initialize. A non-null value marks the controller as already initialized.
    /// </summary>
    private IServiceProvider _serviceProvider;
    private IWebHost _webHost;
    private StartupServiceController _startupServiceController;

    public void Stop(string reason)
    {
        try
        {
            using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop)))
            {
                ExecuteAndLogError(
                    () =>
                    {
                        if (_webHost != null)
                        {
                            _webHost.Stop(reason);
                        }
                        else
                        {
                            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                        }
                    });

                ExecuteAndLogError(
                    () =>
                    {
                        // dispose web host workers
                        if (_webHost is IDisposable webHostDisposable)
                        {
                            webHostDisposable.Dispose();
                            // Clearing the field means a repeated Stop only logs the "Stopping
                            // server" message instead of touching a disposed host.
                            _webHost = null;
                        }
                    });

                ExecuteAndLogError(
                    () =>
                    {
                        using var cancellationTokenSource = new CancellationTokenSource();
                        // The three-minute token caps the wait, while the services get one minute
                        // to stop. If the wait is cancelled it throws, and ExecuteAndLogError logs
                        // that.
                        cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(3));

                        _startupServiceController?
                            .StopAllServicesAsync(TimeSpan.FromMinutes(1), cancellationTokenSource.Token)
                            .Wait(cancellationTokenSource.Token);
                    });
            }

            // Runs after the profiling task scope above has closed, so that task is finished
            // before the profiler controller stops.
            ExecuteAndLogError(
                () =>
                {
                    // stop profiling controller
                    ProfilerController.Stop(_getAppTime);
                });
        }
        finally
        {
            // Reports the stop even if a step outside the error wrappers throws.
            ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
        }
    }

    /// <summary>
    /// Runs an action and logs any exception instead of rethrowing, so Stop's sequence always
    /// continues.
    /// </summary>
    private void ExecuteAndLogError(Action a)
    {
        try
        {
            a();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    public string Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start)
        where TStartup : class
    {
        if (_serviceProvider != null)
            throw new InvalidOperationException("Already initialized.");

        // Uses the main assembly's folder as the working directory, so relative paths used
        // afterwards resolve against it.
        Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            WindowsServiceHelper.Initialize(_appSettings);
        }

        FileServer.Initialize(_appSettings);

        var settingsSnapshot = _appSettings.GetSnapshot();
        EnsureDirectoryExists(settingsSnapshot.DataDir());
        EnsureDirectoryExists(settingsSnapshot.LogsDir());

        try
        {
            Console.WriteLine("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");

            // These defaults are assigned before the container is built below, so they are already
            // in place when the container is configured.
            StorageConfigurationStartupService.DefaultProviderName = "SQLite";
            ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

            _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments).Configure();
            _webHost = _serviceProvider.GetRequiredService<IWebHost>();
            _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
            _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);

            // Short-circuits. When start is false, the host is not started and null is returned.
            // When it is true, the URL is returned only if Start reports success, otherwise null.
            return start && _webHost.Start() ? _webHost.Url : null;
        }
        finally
        {
            // Runs whether initialization succeeded or threw, so environment details reach the log
            // either way.
            ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
            ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);

            var minActivityDate = settingsSnapshot.MinActivityDate();
            if (minActivityDate != null)
            {
                ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>Starts what Initialize prepared (the Windows service's start).</summary>
    public void Start(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Needs Initialize to have set _webHost first.
        _webHost.Start();
        ConsoleWriter.Info("Listening on " + _webHost.Url);
    }

    public void Shutdown()
    {
        ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
    }

    private static void EnsureDirectoryExists(string dir)
    {
        if (!Directory.Exists(dir))
        {
            Console.WriteLine("Creating directory: {0}", dir);
            Directory.CreateDirectory(dir);
        }
    }
}
