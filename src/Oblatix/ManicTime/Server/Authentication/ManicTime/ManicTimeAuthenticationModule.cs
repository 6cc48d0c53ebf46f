/*
 * Autofac module that registers DirectoryXmlRepository, PasswordHasher and UserSignIn as single
 * instances, so every component that depends on them gets the same object.
 */
using Autofac;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>Registers the server's own sign-in parts.</summary>
public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<DirectoryXmlRepository>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<UserSignIn>().SingleInstance();
    }
}
