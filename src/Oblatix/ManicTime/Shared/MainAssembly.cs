using System.Reflection;
namespace Oblatix.ManicTime.Shared;

public static class MainAssembly
{
    /// <summary>The server's own assembly, also when a test host is the entry assembly.</summary>
    public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
}

public static class HostEnvironment
{
    public static string Type => OperatingSystem.IsWindows() && !Environment.UserInteractive ? "WindowsService" : "Console";
}

public interface IActiveDirectoryApi
{
}
