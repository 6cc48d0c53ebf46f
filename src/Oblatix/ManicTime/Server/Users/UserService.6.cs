using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
	{
		using Profiler profiler = Profiler.Task("UserService.GetOrCreateUsersAsync");
		List<ServerUser> users = new();
		
		foreach (IUserSource user in userSources)
		{
			GetOrCreateUserResult result = await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
			users.Add(result.ServerUser);
		}

		return users.ToArray();
	}

	public async Task<bool> IsUnlimitedLicenseAsync(CancellationToken cancellationToken)
	{
		LicenseSnapshot? license = _licenseReader.TryRead();
		
		ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeArchived = false}, cancellationToken).ConfigureAwait(false);
		return users.Length < (license?.Limits.UserLimit ?? 1);
	}

	public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		using Profiler profiler = Profiler.Task("UserService.LockUserAsync");
		
		ManicTimeUser mtUser = (ManicTimeUser)user;
		if (string.IsNullOrEmpty(mtUser.LockSecret))
			throw new ArgumentException("LockUser arguments are missing.");

		ServerUser[] users = await _userDatabase
			.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(mtUser.UserType, mtUser.UserKey), cancellationToken)
			.ConfigureAwait(false);
		
		ServerUser? userToLock = users.SingleOrDefault();
		if (userToLock is null)
			return null;

		userToLock = userToLock.Lock(TripleDesHelper.Encrypt(mtUser.LockSecret));
		return await _userDatabase.SaveAsync(userToLock, cancellationToken).ConfigureAwait(false);
	}

	public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
	{
		using Profiler profiler = Profiler.Task("UserService.RemoveAllDeletedUserReferences");
		
		ServerUser[] userServerUsers = await _userDatabase
			.GetAsync(UserDatabaseQuery.All with {IncludeMarkedAsDeleted = true}, cancellationToken)
			.ConfigureAwait(false);

		foreach (ServerUser? serverUser in userServerUsers.Where(a => a.Deleted))
		{
			await RemoveAllUserReferencesAsync(serverUser, cancellationToken).ConfigureAwait(false);
		}
	}
}
