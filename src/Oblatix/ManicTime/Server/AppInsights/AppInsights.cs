/*
 * Tunes Application Insights sampling from bound settings. When a percentage from 0 to 100 is set,
 * ConfigureAppInsights rebuilds the default sink's processor chain and puts an optional
 * ExtendedSamplingTelemetryProcessor ahead of standard sampling. That processor sets a 100 percent
 * sampling rate on traces at or above a chosen severity and on items from chosen logger
 * categories. Every item then goes on to the next processor. ConfigureAppInsights reads options
 * and TelemetryConfiguration from the built service provider, so it must run after that provider
 * exists.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights;

public class AppInsightsSamplingSettings
{
    /// <summary>
    /// A null value, or one outside 0 to 100, turns off this whole setup.
    /// </summary>
    public double? Percentage { get; set; }
    public string[] ExcludedTypes { get; set; }
    public string[] ExcludedCategories { get; set; }
    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

        // Configure telemetry sampling based on environment settings
        if (settings.Percentage is >= 0 and <= 100)
        {
            var telemetryConfig = app.ApplicationServices.GetService<TelemetryConfiguration>();
            var managedTelemetryProcessorBuilder = telemetryConfig.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
            // The extra processor is added only when categories or a minimum severity are set.
            // Because it is added before UseSampling, it runs before sampling.
            if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null)
                managedTelemetryProcessorBuilder.Use(a =>
                    new ExtendedSamplingTelemetryProcessor(a, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));


            // Excluded types are joined into the one semicolon-separated string that sampling reads, for
            // example ["Request","Exception"] becomes "Request;Exception"; null means no excluded types.
            var excludedTypes = settings.ExcludedTypes == null ? null : string.Join(";", settings.ExcludedTypes);
            managedTelemetryProcessorBuilder.UseSampling(settings.Percentage.Value, excludedTypes);
            // Build applies the changed chain to the sink.
            managedTelemetryProcessorBuilder.Build();

            var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);

            logger.LogInformation("Sampling enabled: " + settings.ToJson());
        }

        return app;
    }
}

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[] _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;


    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        // Only items that support sampling are changed, and every item is still passed on.
        if (telemetry is ISupportSampling supportSampling)
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
                supportSampling.SamplingPercentage = 100;

        this._next.Process(telemetry);
    }


    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel.HasValue)
            if (telemetry is TraceTelemetry trace)
                return (trace.SeverityLevel >= _excludedMinSeverityLevel);

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        if (_excludedCategories?.Any() == true)
            if (telemetry is ISupportProperties sp &&
                sp.Properties.TryGetValue("CategoryName", out var categoryName) &&
                !string.IsNullOrWhiteSpace(categoryName))
                return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));

        return false;
    }
}
