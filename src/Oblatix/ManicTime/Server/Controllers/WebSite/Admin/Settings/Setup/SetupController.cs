/*
 * Serves the administrator's tracker setup page in three ways: it returns the stored deployment
 * settings, checks whether a client account given for the setup is valid, and produces those
 * settings as a downloadable JSON file. Every action needs an authenticated caller who passes the
 * CreateSetup check, and each reads a fresh snapshot of the global app settings. The account check
 * takes one of two paths, chosen by the configured authentication type. For ManicTime accounts it
 * looks the user up in the user database; otherwise it validates Windows credentials through a
 * machine or domain context.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Configuration;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto? Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var deployment = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        // Validation runs with true here and with false when CheckUser reads the stored password.
        // The returned value may be null.
        DeploymentFileValidator.AssertValid(deployment, true);

        return deployment;
    }

    /// <summary>
    /// Returns a ClientValidStatus boxed as object. Every failure, including any exception, yields
    /// Invalid rather than an error response.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("checkUser")]
    public async Task<object> CheckUser(string? clientUsername, string? clientPassword, bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            if (string.IsNullOrEmpty(clientUsername))
                return ClientValidStatus.Invalid;

            var settings = _globalAppSettings.GetSnapshot();
            if (settings.AuthenticationType() == "ManicTime")
            {
                // Keys are matched in lower case, so 'JDoe' and 'jdoe' find the same ManicTime
                // user. No password is checked on this path.
                var users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()),
                    cancellationToken);

                if (users.Length == 0)
                    return ClientValidStatus.Invalid;

                // A user counts only when its LockSecret is null. If more than one unlocked user
                // matches, SingleOrDefault throws and the catch turns that into Invalid.
                var unlockedUser = users.SingleOrDefault(a => a.LockSecret is null);

                return unlockedUser == null ? ClientValidStatus.Invalid : ClientValidStatus.Verified;
            }
            else
            {
                var parts = clientUsername.Split('\\');

                if (parts.Length != 2)
                    return ClientValidStatus.Invalid;

                if (updateClientPassword)
                {
                    var setupDto = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                    DeploymentFileValidator.AssertValid(setupDto, false);

                    // The caller's password is replaced by the one stored in the deployment
                    // settings. It becomes null if there are no settings or no server section.
                    clientPassword = setupDto?.Server?.Password;
                }

                return CheckWindowsUser(parts[0], parts[1], clientPassword)
                    ? ClientValidStatus.Verified
                    : ClientValidStatus.Invalid;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost]
    [Route("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        // The JSON content type and attachment header make the browser save the response as
        // ManicTimeTrackerSettings.json instead of showing it.
        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        var deployment = _globalAppSettings.GetSnapshot().GetDeploymentContent();

        // With no stored deployment an empty one is built, so the download always holds at least a
        // server section with a URL and the override value.
        deployment ??= new DeploymentFileDto();

        var server = deployment.Server ??= new ClientSettingsServerDto();
        // A missing URL is built from the scheme and Host of the current request, including any
        // port, so clients are pointed at the address the admin used.
        server.Url ??= $"{Request.Scheme}://{Request.Host}";

        // The override value is always 'forbid' in the download, whatever the stored deployment
        // held.
        deployment._override = "forbid";

        // Output is indented and camelCase, and null properties are omitted, so unset fields are
        // absent from the file rather than written as null.
        return Json(deployment, new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });
    }

    /// <summary>
    /// Chooses a local machine context when the domain part equals this machine's name ignoring
    /// case, and a domain context otherwise. Any failure while building the context or validating
    /// is logged and reported as false.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string? userName, string? password)
    {
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;

        try
        {
            using var context = new PrincipalContext(contextType, domain);

            return context.ValidateCredentials(userName, password);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking Windows user {user}", userName);
            return false;
        }
    }
}
