/*
 * Shared server helpers: a result status and an exception that carries it, the application
 * version, and a mail renderer. The renderer turns a Razor MJML template and a parameter
 * dictionary into a MimeMessage with an HTML body.
 */
using System.Dynamic;
using Mjml.Net;
using MimeKit;
using Oblatix.ManicTime.Shared.SystemInformation;
using RazorLight;

namespace Oblatix.ManicTime.Server.Helpers;

public enum ResultStatus
{
    Success,
    Failed
}

public class ProMTException : Exception
{
    /// <summary>
    /// The message names the status; for example, Failed gives "Operation failed: Failed".
    /// </summary>
    public ProMTException(Exception? innerException, ResultStatus status) : base("Operation failed: " + status, innerException)
    {
        Status = status;
    }

    /// <summary>
    /// Always sets Failed, whatever the inner exception is.
    /// </summary>
    public ProMTException(Exception innerException, string message) : base(message, innerException)
    {
        Status = ResultStatus.Failed;
    }

    public ResultStatus Status { get; }
}

public class ApplicationVersion
{
    public static ApplicationVersion Current { get; } = new();

    public string SoftwareVersion => SystemInfo.Current.ApplicationVersionString;
}

/// <summary>Renders a mail: Razor (RazorLight) over the parameters, then MJML to HTML.</summary>
public static class RazorTemplateRendererHelper
{
    /// <summary>
    /// One engine serves the whole process, and its memory cache keeps compiled templates by key
    /// between calls.
    /// </summary>
    private static readonly RazorLightEngine s_engine = new RazorLightEngineBuilder().SetOperatingAssembly(typeof(RazorTemplateRendererHelper).Assembly).UseNoProject().UseMemoryCachingProvider().Build();
    private static readonly MjmlRenderer s_mjml = new();

    public static MimeMessage CreateMessageWithTemplates(string template, string subject, string? to, string templateFolder, Dictionary<string, object?> parameters)
    {
        IDictionary<string, object?> model = new ExpandoObject();
        foreach (var (name, value) in parameters)
            model[name] = value;
        // The key joins the folder with a SHA-256 hash of the template text. The same text
        // therefore compiles only once, and any edit gets a new cache entry.
        var key = templateFolder + "/" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(template)));
        // Blocks on the asynchronous render. The Razor output is MJML, which still has to be
        // turned into HTML.
        var mjml = s_engine.CompileRenderStringAsync(key, template, (ExpandoObject)model).GetAwaiter().GetResult();
        var html = s_mjml.Render(mjml, new MjmlOptions { Beautify = false }).Html;

        var message = new MimeMessage { Subject = subject, Body = new BodyBuilder { HtmlBody = html }.ToMessageBody() };
        // Without a recipient the message is returned with an empty To list. The sender is always
        // left for the caller to fill in.
        if (!string.IsNullOrEmpty(to))
            message.To.Add(MailboxAddress.Parse(to));
        return message;
    }
}
