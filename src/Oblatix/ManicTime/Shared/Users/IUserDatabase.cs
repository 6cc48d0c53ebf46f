using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllAsync(ServerUserFilter filter, CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    /// <summary>The source's user: same type and key, and the source's GUID when it has one.</summary>
    Task<ServerUser?> FindAsync(IUserSource userSource, CancellationToken cancellationToken);

    /// <summary>A user with the source's type and key but another GUID.</summary>
    Task<ServerUser?> FindAnotherAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    /// <summary>Updates the user with the request's GUID, or adds one when there is none.</summary>
    Task<UserCreateAndUpdateResult> AddOrUpdateBatchAsync(UserLoginCreateAndUpdateRequest request, CancellationToken cancellationToken);

    Task UpdateFromActiveDirectoryAsync(ActiveDirectoryUser directoryUser, CancellationToken cancellationToken);

    void SetUserDisplayName(int userId, string displayName);

    void SetUserEmail(int userId, string email);

    void SetUserEmail2(int userId, string email);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);
}

public static class UserDatabaseExtensions
{
    /// <summary>The ids of the users that exist and are not marked deleted.</summary>
    public static async Task<HashSet<int>> GetLiveUserIdsAsync(this IUserDatabase userDatabase, CancellationToken cancellationToken) =>
        (await userDatabase.GetAllUsersAsync(cancellationToken)).Where(a => !a.Deleted).Select(a => a.UserId).ToHashSet();
}

/// <summary>
/// Which users to read. Deleted users are left out; archived ones are read unless the query leaves
/// them out. User keys match whatever their case.
/// </summary>
public record UserDatabaseQuery
{
    public static UserDatabaseQuery All { get; } = new();

    public int[]? UserIds { get; init; }
    public string? UserType { get; init; }
    public string? UserKey { get; init; }
    public bool IncludeArchived { get; init; } = true;

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public bool Matches(ServerUser user) =>
        (UserIds == null || UserIds.Contains(user.UserId))
        && (UserType == null || user.UserType == UserType)
        && (UserKey == null || user.UserKey.EqualsIgnoringCase(UserKey))
        && (IncludeArchived || !user.Archived)
        && !user.Deleted;
}
