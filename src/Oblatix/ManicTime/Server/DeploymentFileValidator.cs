using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server;

public static class DeploymentFileValidator
{
    /// <summary>
    /// A missing file is valid only where it may be empty; a server address, when given, must be an
    /// absolute http or https URL.
    /// </summary>
    public static void AssertValid(DeploymentFileDto? deployment, bool allowEmpty)
    {
        if (deployment == null)
        {
            if (!allowEmpty) throw new OperationValidationException("The deployment file is not configured.");
            return;
        }
        var url = deployment.Server?.Url;
        if (url != null && !(Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))
            throw new OperationValidationException("The deployment file's server URL '" + url + "' is not an http or https address.");
    }

    public static void IsNotNull(object? value)
    {
        if (value == null) throw new OperationValidationException("A required setting is missing.");
    }
}
