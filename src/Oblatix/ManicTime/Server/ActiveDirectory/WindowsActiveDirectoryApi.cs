/*
 * Declares the Windows-only implementation of IActiveDirectoryApi, which adds no members of its
 * own.
 */
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
}
