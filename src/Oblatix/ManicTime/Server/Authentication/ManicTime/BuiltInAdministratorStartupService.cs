using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// The first user: when no built-in administrator exists and the configuration names administrator
/// credentials (AdministratorUsername, AdministratorPassword), one is created with them.
/// </summary>
public class BuiltInAdministratorStartupService(GlobalAppSettings settings, IUserDatabase userDatabase, PasswordHasher passwordHasher) : IStartupService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var snapshot = settings.GetSnapshot();
        var username = snapshot.Get<string>("AdministratorUsername");
        var password = snapshot.Get<string>("AdministratorPassword");
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = true, IncludeMarkedAsDeleted = true }, cancellationToken);
        if (users.Any(a => a.IsBuiltIn) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return;
        await userDatabase.SaveAsync(new ServerUser
        {
            UserGuid = Guid.NewGuid(),
            UserType = UserSignIn.UserType,
            UserKey = username.ToLowerInvariant(),
            Username = username,
            DisplayName = username,
            Password = passwordHasher.HashPassword(password),
            IsBuiltIn = true,
        }, cancellationToken);
        ApplicationLog.WriteInfo("Created the built-in administrator '{0}'.", username);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
