namespace Oblatix.ManicTime.Server.Web;

/// <summary>The start's command line: "--json-console" asks for JSON console lines; the rest is configuration.</summary>
public class ServerStartupArguments
{
    public const string JsonConsoleOption = "--json-console";

    public ServerStartupArguments(string[] args)
    {
        JsonConsole = args.Contains(JsonConsoleOption);
        ConfigurationArguments = args.Where(a => a != JsonConsoleOption).ToArray();
    }

    public bool JsonConsole { get; }

    public string[] ConfigurationArguments { get; }
}
