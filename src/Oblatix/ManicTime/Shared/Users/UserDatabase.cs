using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>The users' store: one JSON record a user in the server database.</summary>
public class UserDatabase(JsonStore store) : IUserDatabase
{
    private const string Table = "Users";

    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        Task.FromResult(store.GetAll<ServerUser>(Table).Where(query.Matches).ToArray());

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) =>
        Task.FromResult(store.GetAll<ServerUser>(Table).ToArray());

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        Task.FromResult(store.GetAll<ServerUser>(Table).Where(a => userIds.Contains(a.UserId)).ToArray());

    /// <summary>A user with no id yet gets the next free one.</summary>
    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        if (user.UserId == 0)
            return Task.FromResult(store.Insert(Table, id => user.With(a => a.UserId = id)));
        store.Put(Table, user.UserId.ToString(), user);
        return Task.FromResult(user);
    }

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        store.Delete(Table, userId.ToString());
        return Task.CompletedTask;
    }
}
