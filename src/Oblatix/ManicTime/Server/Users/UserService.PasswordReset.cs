/*
 * Repairs usernames that collide when case is ignored, and resets a user's password either after
 * checking a stored reset secret or without that check. Every path reads users from the user
 * database and writes changed copies back with SaveAsync. Both resets hash the new password with
 * the password hasher and encrypt the token and cookie secret with TripleDesHelper before passing
 * them to the user's reset method.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RenameDuplicateUsernames"))
        {

            var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

            //get all users with the duplicate username 
            var duplicateUsernames = users.Where(x => x.Username is not null)
                .GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToArray())
                .Where(x => x.Value.Length > 1);

            // Grouping is ordinal and case-insensitive, so "Ann", "ann" and "ANN" form one group;
            // null usernames are never grouped, and groups with one member are dropped.
            foreach ((string username, ServerUser[] duplicates) in duplicateUsernames)
            {
                ServerUser activeUser;
                // The username is looked up as a Windows account only under Windows
                // authentication, so that the user whose key matches that account keeps the name.
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                    ? _windowsUserFinder.Find(username)
                    : null;
                if (windowsUser != null)
                {
                    // If no duplicate carries the Windows account's key, the first user in the
                    // group keeps the name; more than one user with that key makes SingleOrDefault
                    // throw.
                    activeUser = duplicates.SingleOrDefault(x => x.UserKey == windowsUser.UserKey)
                                 ?? duplicates[0];
                }
                else
                {
                    activeUser = duplicates[0];
                }


                int counter = 0;
                foreach (ServerUser user in duplicates.Where(x => x.UserId != activeUser.UserId))
                {
                    // Every user except the kept one gets a suffix on their own spelling: with
                    // "Ann" kept, the second user becomes "ann_old", the third "ANN_old1", and a
                    // fourth would get "_old2".
                    string newUsername = user.Username + "_old" + (counter == 0 ? "" : counter.ToString());
                    await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey),
                        cancellationToken).ConfigureAwait(false);
                    counter++;
                    ApplicationLog.WriteInfo(
                        "User with id " + user.UserId + " renamed from " + user.Username + " to " + newUsername + ".");
                }
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordAsync"))
        {
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
                string.IsNullOrEmpty(manicTimeUser.Password) ||
                string.IsNullOrEmpty(manicTimeUser.Token) ||
                string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPassword arguments are missing.");
            }


            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All
                        .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                    .ConfigureAwait(false))
                .SingleOrDefault();

            // Without a stored reset secret there is nothing to compare against, so the reset is
            // refused with null rather than an exception.
            if (user is null || user.PasswordResetSecret is null)
            {
                return null;
            }

            var storedResetSecret = TripleDesHelper.Decrypt(user.PasswordResetSecret);
            // FixedTimeEquals compares the UTF-8 bytes of the stored and the supplied secret; a
            // secret that fails to decrypt or differs returns null, and nothing is saved.
            if (storedResetSecret is null ||
                !CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(storedResetSecret),
                    Encoding.UTF8.GetBytes(manicTimeUser.PasswordResetSecret)))
            {
                return null;
            }


            string passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            string token = TripleDesHelper.Encrypt(manicTimeUser.Token);
            string cookieSecret = TripleDesHelper.Encrypt(manicTimeUser.CookieSecret);

            var updatedUser = user.ResetPassword(passwordHash, token, cookieSecret);

            await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);

            // Returns the copy built by ResetPassword, not a value from SaveAsync.
            return updatedUser;
        }
    }


    /// <summary>
    /// Follows the same flow as ResetPasswordAsync but requires and checks no reset secret, so any
    /// user found by type and key gets the new password, token and cookie secret.
    /// </summary>
    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordHardAsync"))
        {
            if (string.IsNullOrEmpty(manicTimeUser.Password) ||
                string.IsNullOrEmpty(manicTimeUser.Token) ||
                string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPasswordHard arguments are missing.");
            }


            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All
                        .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                    .ConfigureAwait(false))
                .SingleOrDefault();

            if (user == null)
            {
                return null;
            }


            string passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            string token = TripleDesHelper.Encrypt(manicTimeUser.Token);
            string cookieSecret = TripleDesHelper.Encrypt(manicTimeUser.CookieSecret);

            var updatedUser = user.ResetPasswordHard(passwordHash, token, cookieSecret);

            await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);

            return updatedUser;
        }
    }
}
