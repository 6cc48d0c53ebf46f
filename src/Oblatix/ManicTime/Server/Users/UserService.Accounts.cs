/*
 * Part of UserService that handles account changes: changing a user's email, creating,
 * deactivating and deleting users, and checking whether an operation is allowed. Each method looks
 * the user up through _userDatabase first and saves the changed ServerUser back. Deletion first
 * removes the user's timelines through the repository, with the delete call chosen by user type,
 * and only then removes the user record. Creation and the operation check both depend on whether
 * the user count is below the license limit.
 */
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService {
  /// <summary>
  /// Lets DeleteUserAsync read and delete the user's timelines.
  /// </summary>
  readonly ITimelineRepository _timelineRepository;

  public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken) {
    using var profilerScope = Profiler.Task($"{nameof(UserService)}.{nameof(ChangeUserEmailAsync)}");

    // Queries by id; SingleOrDefault throws if the query ever returns more than one user.
    var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
    var user = users.SingleOrDefault();
    if (user == null) {
      throw new NotFoundException($"User with id {userId} could not be found.");
    }

    // For ManicTime users the email takes the place of both the username and the user key, with
    // null as the last argument. For Windows users only the last argument becomes the email. Any
    // other type throws UserNotFoundException.
    user = user.UserType switch {
      "ManicTime" => user.Update(email, user.DisplayName, email, null),
      "Windows" => user.Update(user.Username, user.DisplayName, user.UserKey, email),
      _ => throw new UserNotFoundException()
    };
    // Users who have a password keep its hash but get two newly generated tokens, each encrypted
    // with TripleDesHelper. KeyBootstrap must therefore have loaded both the key and the IV before
    // this runs.
    if (user.Password != null) {
      user = user.ResetPasswordHard(user.Password, TripleDesHelper.Encrypt(_tokenGenerator.Generate()), TripleDesHelper.Encrypt(_tokenGenerator.Generate()));
    }
    // Saved with CancellationToken.None, so once the lookup has finished the save is not
    // cancelled.
    await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
    _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
  }

  public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken) {
    using var profilerScope = Profiler.Task($"{nameof(UserService)}.{nameof(CreateUserAsync)}");

    // Only ManicTimeUser sources are accepted; any other IUserSource throws InvalidCastException
    // here.
    var source = (ManicTimeUser)manicTimeUser;
    if (string.IsNullOrEmpty(source.LockSecret) || string.IsNullOrEmpty(source.Username) ||
        !source.ValidateEmail()) {
      throw new ArgumentException("CreateUser arguments are invalid or missing.");
    }

    // The lock secret is hashed in the same way as passwords.
    var lockSecretHash = _passwordHasher.HashPassword(source.LockSecret!);
    var isBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
    var user = ServerUser.CreateNew("ManicTime", source.UserKey, source.Username, source.DisplayName, null, null, null, null, lockSecretHash);

    // Past the license limit the user is still created, but archived.
    if (!isBelowLimit) {
      user = user.Archive();
    }

    return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
  }

  public async Task<ServerUser?> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken) {
    // Looks the user up by type and key rather than by id. With no match it returns null and saves
    // nothing.
    var result = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
    var user = result.SingleOrDefault();
    if (user == null) {
      return null;
    }

    var deactivated = user.Deactivate();
    return await _userDatabase.SaveAsync(deactivated, cancellationToken).ConfigureAwait(false);
  }

  public async Task DeleteUserAsync(int userId, CancellationToken cancellationToken) {
    using var profilerScope = Profiler.Task(nameof(DeleteUserAsync));

    var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
    var user = users.SingleOrDefault();

    if (user == null) {
      throw new NotFoundException($"User with id {userId} could not be found.");
    }

    var userType = user.UserType;
    // Loads all timelines and filters them by owner in memory.
    var timelines = await _timelineRepository.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

    var filteredTimelines = timelines.Where(a => a.OwnerId == userId).ToList();

    foreach (var timeline in filteredTimelines) {
      // The user type picks which repository delete runs. For any other type the timelines are
      // kept, but the user record is still deleted.
      switch (userType) {
        case "Windows": {
            await _timelineRepository.DeleteWindowsUserTimelineAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);
            break;
          }

        case "ManicTime": {
            await _timelineRepository.DeleteManicTimeUserTimelineAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);
            break;
          }

        default: break;
      }
    }

    // The user record is removed last, after its timelines.
    await _userDatabase.DeleteAsync(userId, cancellationToken).ConfigureAwait(false);
  }

  public async Task<bool> IsUserOperationAllowedAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken) {
    var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
    var isBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
    // The allowed set depends on the authentication type, the acting user and the license limit;
    // this method only checks whether the operation is in it.
    var builder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isBelowLimit));
    return builder.GetAllowedOperations(user).Contains(serverUserOperation);
  }
}
