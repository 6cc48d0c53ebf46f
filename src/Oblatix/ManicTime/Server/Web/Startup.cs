using Autofac;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.Infra;

namespace Oblatix.ManicTime.Server.Web;

public class Startup(IContainer container, IConfiguration configuration)
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers(o => o.Filters.Add<ExceptionStatusCodeFilter>()).AddNewtonsoftJson();
        services.AddAuthentication(BearerTokenDefaults.AuthenticationScheme).AddBearerToken();
        services.AddAuthorization();
        services.RegisterDataProtection(container);
        // A fixed application name keeps the keys (and the tokens they protect) valid after a restart.
        services.AddDataProtection().SetApplicationName("Server");

        // No probing of the Azure instance metadata address, and nothing sent without a connection string.
        services.AddApplicationInsightsTelemetry(o =>
        {
            o.EnableAzureInstanceMetadataTelemetryModule = false;
            o.EnableQuickPulseMetricStream = false;
        });
        services.Configure<TelemetryConfiguration>(c => c.DisableTelemetry = string.IsNullOrEmpty(configuration["ApplicationInsights:ConnectionString"]));
        services.Configure<AppInsightsSamplingSettings>(configuration.GetSection("AppInsightsSampling"));
    }

    public void Configure(IApplicationBuilder app)
    {
        app.UseRouting();
        // Each request is one flow of the ambient transaction; what it leaves uncommitted is undone.
        app.Use(async (context, next) =>
        {
            using (TransactionContext.Begin())
            {
                // Committed before the answer leaves, so that the client's next request sees the writes.
                context.Response.OnStarting(() => TransactionContext.CommitAsync());
                await next(context);
                await TransactionContext.CommitAsync();
            }
        });
        app.UseMiddleware<RopcgResponseMiddleware>();
        app.UseAuthentication();
        app.UseUi();
        app.UseAuthorization();
        app.ConfigureAppInsights();
        app.UseEndpoints(e => e.MapControllers());
    }
}
