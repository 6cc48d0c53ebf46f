/*
 * Registers WindowsActiveDirectoryApi as the single shared IActiveDirectoryApi only on Windows; on
 * other systems the builder is returned unchanged.
 */
using System;
using Autofac;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
        if (OperatingSystem.IsWindows()) builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
        return builder;
    }
}
