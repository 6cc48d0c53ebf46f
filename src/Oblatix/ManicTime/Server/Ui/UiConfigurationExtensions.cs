/*
 * Adds the UI request authentication middleware to the application pipeline.
 */
using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
    public static IApplicationBuilder UseUi(this IApplicationBuilder app) => app.UseMiddleware<UiRequestAuthenticationMiddleware>();
}
