/*
 * Reports whether the number of non-archived users is below the licensed seat count, and locks one
 * user by storing a hash of the lock secret the caller sent. Locking finds the user by type and
 * key, hashes the secret with the password hasher, and saves the copy that Lock returns.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task<bool> IsUnlimitedLicenseAsync(CancellationToken cancellationToken)
	{
		LicenseSnapshot? license = _licenseReader.Evaluate();
		
		ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeArchived = false}, cancellationToken).ConfigureAwait(false);
		// With 4 users and 5 seats this returns true; with no license the limit is 1, so only an
		// empty user list passes.
		return users.Length < (license?.Quota.SeatCount ?? 1);
	}

	public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		using Profiler profiler = Profiler.Task("UserService.LockUserAsync");
		
		ManicTimeUser manicTimeUser = (ManicTimeUser)user;
		if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
			throw new ArgumentException("LockUser arguments are missing.");

		ServerUser[] users = await _userDatabase
			.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
			.ConfigureAwait(false);
		
		// More than one match makes SingleOrDefault throw; no match returns null and saves
		// nothing.
		ServerUser? userToLock = users.SingleOrDefault();
		if (userToLock is null)
			return null;

		userToLock = userToLock.Lock(_passwordHasher.HashPassword(manicTimeUser.LockSecret));
		return await _userDatabase.SaveAsync(userToLock, cancellationToken).ConfigureAwait(false);
	}
}
