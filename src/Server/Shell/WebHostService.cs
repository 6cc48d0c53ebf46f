/*
 * Runs the web host controller as a Windows service. OnStart hands the controller's Start to a
 * background task and returns at once. OnStop cancels the shared token and then calls the
 * controller's Stop. Errors from either path are logged, and failures of the logging itself are
 * swallowed.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

[SupportedOSPlatform("windows")]
public class WebHostService : ServiceBase
{
    public WebHostService(WebHostController webHostController)
    {
        _webHostController = webHostController;
        ServiceName = WindowsServiceHelper.ServiceName;
    }

    private readonly WebHostController _webHostController;
    /// <summary>
    /// Shared by OnStart and OnStop. Start checks it only once, before starting the host.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    protected override void OnStart(string[] args)
    {
        // NOTE: Start asynchronously, to unblock service process start (otherwise it might not be able to listen to stop service command)
        Task.Run(() =>
                 {
                     try
                     {
                         _webHostController.Start(_cancellationTokenSource.Token);
                     }
                     catch (Exception ex)
                     {
                         // The background task is not awaited, so without this catch its exception
                         // would go unobserved and unlogged.
                         LogError(ex);
                     }
                 });
    }

    protected override void OnStop()
    {
        try
        {
            // Cancel web host start, if it's in progress
            _cancellationTokenSource.Cancel();
            _webHostController.Stop("Windows service stop command received");
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    /// <summary>
    /// Swallows logging failures so that no exception escapes the service callbacks.
    /// </summary>
    private void LogError(Exception ex)
    {
        try
        {
            ApplicationLog.WriteError(ex);
        }
        catch (Exception)
        {
            // ignore
        }
    }
}
