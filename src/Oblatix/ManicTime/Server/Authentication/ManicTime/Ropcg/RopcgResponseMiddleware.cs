/*
 * Runs the rest of the pipeline first. If the response is a 401 that has not started and
 * WWW-Authenticate is exactly "Bearer", it writes a JSON body with one "manictime/token" link to
 * the token URI, which tells the client where to get a token. The body is serialized by the
 * Newtonsoft JSON output formatter from MVC options. Its content type comes from the request's
 * Accept or Content-Type header.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgResponseMiddleware
{
    private readonly RequestDelegate _next;

    public RopcgResponseMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, IUris uris, IOptions<MvcOptions> options, IHttpResponseStreamWriterFactory writerFactory)
    {
        await _next(context);

        if (context.Response.Headers[HeaderNames.WWWAuthenticate] == "Bearer")
            if (context.Response is { StatusCode: StatusCodes.Status401Unauthorized, HasStarted: false })
            {
                var resource = new V3HomeResource
                {
                    Links =
                    [
                        V3Link.Create("manictime/token", uris.Token())
                    ]
                };

                // First throws if no NewtonsoftJsonOutputFormatter is registered.
                var jsonFormatter = options.Value.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();
                var outputFormatterWriteContext = new OutputFormatterWriteContext(context.Response.HttpContext, writerFactory.CreateWriter, resource.GetType(), resource);

                // Accept is used first, then Content-Type, then empty. "application/json,
                // text/plain" splits into two trimmed types; a parameter such as ";q=0.9" stops an
                // exact match.
                var mediaTypes = (context.Request.Headers[HeaderNames.Accept].FirstOrDefault() ?? context.Request.Headers[HeaderNames.ContentType].FirstOrDefault() ?? "")
                    .Split(',')
                    .Select(a => a.Trim());

                var supportedMediaType = jsonFormatter.SupportedMediaTypes
                    .SingleOrDefault(a => mediaTypes.Any(c => c.Equals(a, StringComparison.OrdinalIgnoreCase)));

                // When nothing matches, ContentType is left unset on the write context.
                if (supportedMediaType != null) outputFormatterWriteContext.ContentType = new StringSegment(supportedMediaType);

                await jsonFormatter.WriteAsync(outputFormatterWriteContext);
            }
    }
}
