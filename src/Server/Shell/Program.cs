/*
 * Entry point of the server process. It parses the arguments, builds the settings, then sets up
 * console output, logging and keys through CreateController. On Windows without an interactive
 * session it runs as a service. Otherwise it starts listening in the console, waits for Ctrl+C or
 * SIGTERM, then stops and shuts down the controller. Both paths return 0.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

public static class Program
{
    public static int Main(string[] args)
    {
        var arguments = new ServerStartupArguments(args);
        // The controller is built before the branch, so both modes have logging and keys ready.
        var controller = CreateController(arguments, GlobalAppSettings.Create(arguments.ConfigurationArguments));

        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            // Initialized without starting; ServiceBase.Run blocks until the service ends, and
            // only then is the controller shut down.
            controller.Initialize<Startup>(arguments, [], start: false);
            ServiceBase.Run(new WebHostService(controller));
            controller.Shutdown();
            return 0;
        }

        var url = controller.Initialize<Startup>(arguments, [], start: true);
        ConsoleWriter.Info("Listening on " + url);

        var stopped = new ManualResetEventSlim();
        // Written by whichever handler fires and read after Wait returns; if both fire before
        // Stop, the later value wins.
        string reason = null;
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event keeps the runtime from ending the process, so the orderly Stop
            // and Shutdown below still run.
            e.Cancel = true;
            reason = "Ctrl+C";
            stopped.Set();
        };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c =>
        {
            // Same reason for SIGTERM: without Cancel, the default handling would end the process
            // before Stop.
            c.Cancel = true;
            reason = "SIGTERM";
            stopped.Set();
        });
        // Blocks the main thread until one of the handlers sets the event.
        stopped.Wait();

        controller.Stop(reason);
        controller.Shutdown();
        return 0;
    }

    /// <summary>The start's own setup: console output, the log file and the keys, before the server is initialized.</summary>
    internal static WebHostController CreateController(ServerStartupArguments arguments, GlobalAppSettings settings)
    {
        // JSON output is switched on before anything else writes, so every console line after this
        // is JSON.
        if (arguments.JsonConsole)
            ConsoleWriter.SetOutput(new JsonSerializedConsoleWriterOutput());
        var fileLoggerWriter = new FileLoggerWriter(settings);
        ApplicationLog.Initialize(fileLoggerWriter);
        // Key and IV are loaded here, key first, before the controller exists.
        KeyBootstrap.LoadKey();
        KeyBootstrap.LoadIv();
        // Elapsed time handed to the controller counts from the end of this setup, not from
        // process start.
        var appTime = Stopwatch.StartNew();
        return new WebHostController(settings, fileLoggerWriter, () => appTime.Elapsed);
    }
}
