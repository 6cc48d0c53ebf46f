/*
 * An immutable pair of values for templates: an optional company name and the software site URL.
 */
namespace Oblatix.ManicTime.Server.Users.Templates.Models;

public class CommonTemplateVariables(string? companyName, string softwareSiteUrl)
{
    public string? CompanyName { get; } = companyName;
    public string SoftwareSiteUrl { get; } = softwareSiteUrl;
}
