using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Links;

public interface IUris
{
    /// <summary>The token endpoint's address.</summary>
    string Token();
}

public class Uris(IHttpContextAccessor httpContextAccessor) : IUris
{
    public const string TokenPath = "api/token";

    public string Token()
    {
        // Needs an active HTTP request, because HttpContext is dereferenced without a check.
        var request = httpContextAccessor.HttpContext!.Request;
        return $"{request.Scheme}://{request.Host}{request.PathBase}/{TokenPath}";
    }
}
