/*
 * Creates the first administrator at startup from configuration. StartAsync reads the two
 * credential settings and loads all users. It creates and saves a built-in user only when none
 * exists yet and both settings are non-empty. Later starts find that user and return, so changing
 * the settings afterwards leaves the account as it is.
 */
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
        var users = await userDatabase.GetAllUsersAsync(cancellationToken);
        if (users.Any(a => a.IsBuiltIn) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return;
        // The ManicTimeUser supplies the user type and key that the new account is created with.
        var source = new ManicTimeUser(username);
        var administrator = ServerUser.CreateNew(source.UserType, source.UserKey, username, username, null);
        await userDatabase.SaveAsync(administrator.With(a =>
        {
            // Only the hash is stored, in the form PasswordHasher.VerifyPassword accepts.
            a.Password = passwordHasher.HashPassword(password);
            a.IsBuiltIn = true;
        }), cancellationToken);
        ApplicationLog.WriteInfo("Created the built-in administrator '{0}'.", username);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
