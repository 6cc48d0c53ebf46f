/*
 * Carries a role's identifier, display name, member user list and an optional default flag.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;

public class RoleModel
{
    public string RoleId { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string[] Users { get; set; } = null!;
    public bool? IsDefault { get; set; }
}
