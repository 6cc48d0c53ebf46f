/*
 * Holds the fields a setup form posts: the server URL, data folder choice and path, and log-on
 * identity. It also holds client credentials for both authentication types and flags for updating
 * passwords and sending as a given user.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

public class SetupPostViewModel
{
    public string ServerUrl { get; set; } = null!;
    public string DataFolderOption { get; set; } = null!;
    public string DataFolder { get; set; } = null!;
    public string LogOnAs { get; set; } = null!;
    public string ClientUsername { get; set; } = null!;
    public string ClientPassword { get; set; } = null!;
    public bool UpdateClientPassword { get; set; }
    public bool UpdatePassword { get; set; }
    public bool LogOnAsFollowingMtAuth { get; set; }
    public string ClientUsernameMtAuth { get; set; } = null!;
    public bool SendAsFollowingUser { get; set; }
}
