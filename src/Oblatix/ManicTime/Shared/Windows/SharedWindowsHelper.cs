namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>The machine's NetBIOS domain (the USERDOMAIN of the process), or the machine name.</summary>
    public static string GetMachineNetBiosDomain() => Environment.GetEnvironmentVariable("USERDOMAIN") ?? Environment.MachineName;
}
