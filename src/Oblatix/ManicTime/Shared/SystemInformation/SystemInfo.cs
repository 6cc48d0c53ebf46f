/*
 * Exposes one shared instance whose version string is the main assembly's informational version
 * with any "+" suffix cut off, for example "2.1.0+abc" becomes "2.1.0", or the assembly version
 * when there is no informational version.
 */
using System.Reflection;
namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
    public static SystemInfo Current { get; } = new();

    public string ApplicationVersionString { get; } =
        MainAssembly.Current.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? MainAssembly.Current.GetName().Version!.ToString();
}
