/*
 * Data shapes for the password-reset mail: a subject that defaults to "Password reset", plus the
 * user values and script URL that the template can read.
 */
namespace Oblatix.ManicTime.Server.Users.MailTemplates;

public class ForgotPasswordMailTemplateDto
{
    public string? Subject { get; set; } = "Password reset";
}

public class MailTemplateDataUser
{
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? ResetToken { get; set; }
    public string? Username { get; set; }
    public string? IpAddress { get; set; }
}

public class MailTemplateDataValues
{
    public MailTemplateDataUser? User { get; set; }
    public string? ScriptUrl { get; set; }
}
