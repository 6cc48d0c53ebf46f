/*
 * Middleware that runs authentication only for calls routed to the Post action of the UiRequests
 * controller. It resolves the named request type and checks its UiRequestAttribute, and when
 * access is required it authenticates the caller against the default authorization policy. It
 * never rejects a request itself. The authentication result is not inspected here, and the next
 * delegate runs in every case that does not throw.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui;

public class UiRequestAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        var routeData = context.GetRouteData();
        var uiRequestName = GetUiRequestName(routeData);
        if (uiRequestName is not null)
        {
            await AuthenticateUiRequestAsync(context, uiRequestName);
        }
        await _next.Invoke(context);
    }

    /// <summary>
    /// Returns the requestName route value only when both the controller and the action match. Any
    /// other route, or a missing or non-string name, gives null, so the request passes through
    /// without authentication.
    /// </summary>
    private static string? GetUiRequestName(RouteData routeData)
    {
        if (routeData.Values["controller"] as string == "UiRequests" &&
            routeData.Values["action"] as string == "Post")
        {
            if (routeData.Values["requestName"] is string uiRequestName)
                return uiRequestName;
        }
        return null;
    }

    private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
    {
        var requestTypeCache = context.RequestServices.GetRequiredService<RequestTypeCache>();
        var requestType = requestTypeCache.GetType(requestName);
        // An unknown request name gives a null type, and a type without the attribute gives a null
        // attribute. Both skip authentication, as does an Access value of None.
        var attribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);
        if (attribute is not null && attribute.Access != UiRequestAccess.None)
        {
            var authorizationPolicyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
            // The default policy's authentication schemes are used. Deciding whether an
            // unauthenticated caller may proceed is left to later stages.
            var authorizationPolicy = await authorizationPolicyProvider.GetDefaultPolicyAsync();
            var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
            // Some requests can be anonymous.
            // They are handled inside controller.
            await policyEvaluator.AuthenticateAsync(authorizationPolicy, context);
        }
    }
}
