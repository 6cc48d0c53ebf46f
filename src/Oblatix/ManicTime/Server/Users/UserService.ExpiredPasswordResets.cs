/*
 * Clears password-reset state for users whose reset is more than a day old. It loads every user,
 * filters them in memory, and saves each match back one at a time.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null))
            {
                var users = await _userDatabase
                    .GetAsync(UserDatabaseQuery.All, cancellationToken)
                    .ConfigureAwait(false);

                // Both the secret and the date must be set. TotalDays > 1 is strict, so a reset 30
                // hours old (1.25) is cleared, while one exactly 24 hours old is kept.
                foreach (var user in users
                    .Where(a => a.PasswordResetSecret != null && a.PasswordResetDate != null && (Clock.System.DateTimeNow() - a.PasswordResetDate.Value).TotalDays > 1))
                {
                    await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
