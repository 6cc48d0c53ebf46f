/*
 * Wraps an ASP.NET Core generic host that runs Kestrel on the server's Autofac container.
 * Initialize must run before Start, which otherwise throws. Start runs all startup services to
 * completion, then starts the host and records the first address it listens on as Url. Stop waits
 * up to 30 seconds for shutdown, and after Dispose the host is gone and Start throws again.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>The ASP.NET Core host, built on the server's Autofac container.</summary>
public class WebHost(IContainer container, GlobalAppSettings settings, StartupServiceController startupServices) : IWebHost, IDisposable
{
    private IHost? _host;

    public string Url { get; private set; } = "";

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        // The child-scope factory puts ASP.NET Core's registrations in a child lifetime scope of
        // the existing container, so the server's registrations stay resolvable from requests.
        _host = new HostBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container))
            .ConfigureAppConfiguration(c => c.AddConfiguration(settings.Configuration))
            .ConfigureLogging(l => l.ClearProviders().AddConfiguration(settings.Configuration.GetSection("Logging")).AddProvider(new FileLoggerProvider(fileLoggerWriter)))
            .ConfigureWebHost(web => web
                .UseKestrel()
                .UseUrls(settings.GetSnapshot().Url())
                .UseWebRoot(FileServer.RootPath)
                .ConfigureServices(services =>
                {
                    // Each extra assembly is added as an MVC application part so that its
                    // controllers are discovered.
                    foreach (var assembly in additionalControllerAssemblies)
                        services.AddMvcCore().AddApplicationPart(assembly);
                })
                .UseStartup(context => (TStartup)Activator.CreateInstance(typeof(TStartup), container, context.Configuration)!))
            .Build();
    }

    public bool Start()
    {
        if (_host == null) throw new InvalidOperationException("Not initialized.");
        startupServices.StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
        _host.StartAsync().GetAwaiter().GetResult();
        Url = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        ApplicationLog.WriteInfo("Listening on " + Url);
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        _host?.StopAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _host?.Dispose();
        _host = null;
    }
}
