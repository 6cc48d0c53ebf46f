/*
 * Exposes license settings to the admin UI under ui-api/license: reading the current license,
 * validating a candidate name and key, and saving a new key. Every action first checks the
 * EditSettings permission on the current authorization token; the two reads return null or
 * LicenseCheckResult.Null when it is missing, while Post goes through AssertAuthorized instead.
 * Reads go through LicenseStatusProvider and LicenseDataProvider, and writes go through
 * LicenseWriter, all resolved from the service provider at construction.
 */
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly LicenseDataProvider _licenseDataProvider;
    private readonly LicenseStatusProvider _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// The three license services are resolved with GetRequiredService, so constructing the
    /// controller fails if any of them is not registered.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Security.Operation.EditSettings))
            return null;

        // Evaluate may yield null, in which case the UI receives no license data at all.
        var license = _licenseReader.Evaluate();

        if (license is null)
            return null;

        // A key of kind None is reported as a trial, with only the seat count filled in.
        if (license.LicenseKey.Kind == LicenseType.None)
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = license.Quota.SeatCount
            };

        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.LicenseKey.Name,
            LicenseKey = license.LicenseKey.Edition,
            FreeUpgradeExpirationDate = license.Quota.ExpiresOn == null
                ? null
                : license.Quota.ExpiresOn.Value.ToDateTime(TimeOnly.MinValue),
            Quantity = license.Quota.SeatCount,
            LicenseKeyHash = license.Quota.Plan
        };
    }

    [Authorize]
    [HttpGet]
    [Route("check")]
    public LicenseCheckResult Check(string? licenseName, string? licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Security.Operation.EditSettings))
            return LicenseCheckResult.Null;

        try
        {
            // Surrounding whitespace is trimmed from both inputs so a pasted key with stray spaces
            // can still match; a null input stays null.
            var result = _licenseDataProvider.GetLicenseStatus(licenseName?.Trim(), licenseKey?.Trim());

            // A null status means the name and key pair was not recognised, which is reported as
            // InvalidLicenseKey.
            return result is null
                ? LicenseCheckResult.InvalidLicenseKey
                : result.IsEnabled
                    ? LicenseCheckResult.Expired
                    : new LicenseCheckResult(
                        null,
                        result.ExpiresOn == null
                            ? null
                            : result.ExpiresOn.Value.ToDateTime(TimeOnly.MinValue),
                        result.SeatCount);
        }
        catch (Infralution.SHA1EncryptionNotSupportedException)
        {
            // A key that needs unsupported SHA1 encryption is reported as its own result rather
            // than escaping as an error response.
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Security.Operation.EditSettings);

        LicenseToken licenseKey;
        // Only "license" and "trial" are acted on; "trial" stores the empty token, and any other
        // value, including null, returns without writing anything.
        switch (viewModel.LicenseType)
        {
            case "license":
                licenseKey = LicenseToken.Create(viewModel.LicenseName, viewModel.LicenseKey);
                break;
            case "trial":
                licenseKey = LicenseToken.Empty;
                break;
            default:
                return;
        }

        await _licenseWriter
            .WriteLicenseKeyAsync(licenseKey, cancellationToken)
            .ConfigureAwait(false);
    }
}
