/*
 * Keeps server users as JSON records in the store's Users table, keyed by the user id as a string.
 * Every query loads all users through ReadAll, which fills in the application URL and the
 * notification sender from the current settings, then filters them in memory. SaveAsync inserts
 * users with id 0 and overwrites the rest, and the other write methods go through it or through
 * store.Put.
 */
using MimeKit;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>The users' store: one JSON record a user in the server database.</summary>
public class UserDatabase(JsonStore store, GlobalAppSettings settings) : IUserDatabase
{
    /// <summary>
    /// The table name passed to every store call in this class.
    /// </summary>
    private const string Table = "Users";

    /// <summary>
    /// ApplicationUrl and the From address are set from the current settings snapshot on each read,
    /// so a changed setting shows on the next query.
    /// </summary>
    private ServerUser[] ReadAll()
    {
        var snapshot = settings.GetSnapshot();
        var url = snapshot.Get<string>("ApplicationUrl");
        var from = snapshot.Get<string>("Mail:From");
        var users = store.GetAll<ServerUser>(Table).ToArray();
        foreach (var user in users)
        {
            user.ApplicationUrl = url;
            // A null or empty From gives a null address. MailboxAddress.Parse throws on text it
            // cannot parse, and that exception fails the whole read.
            user.ApplicationNotificationsFromAddress = string.IsNullOrEmpty(from) ? null : MailboxAddress.Parse(from);
        }
        return users;
    }

    /// <summary>
    /// Single throws when no user has the id, so the Set methods below never create a user.
    /// </summary>
    private ServerUser Read(int userId) => ReadAll().Single(a => a.UserId == userId);

    /// <summary>
    /// The filter runs in memory after a full read; the result keeps the store's order.
    /// </summary>
    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        Task.FromResult(ReadAll().Where(query.Matches).ToArray());

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => Task.FromResult(ReadAll());

    /// <summary>
    /// ExcludeDeleted drops deleted users, and ExcludeInactive drops deactivated or archived users;
    /// with both flags false, every user is returned.
    /// </summary>
    public Task<ServerUser[]> GetAllAsync(ServerUserFilter filter, CancellationToken cancellationToken) =>
        Task.FromResult(ReadAll().Where(a => !(filter.ExcludeDeleted && a.Deleted) && !(filter.ExcludeInactive && (a.Deactivated || a.Archived))).ToArray());

    /// <summary>
    /// The result follows the store's order, not the order of userIds. Unknown ids are skipped, and
    /// a duplicate id does not repeat a user.
    /// </summary>
    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        Task.FromResult(ReadAll().Where(a => userIds.Contains(a.UserId)).ToArray());

    /// <summary>
    /// A match needs the same type, a key equal ignoring case, and a user not marked deleted. A
    /// null guid accepts any UserGuid. When several users match, LastOrDefault returns the last one
    /// in store order.
    /// </summary>
    public Task<ServerUser?> FindAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var guid = userSource.UserModifiableFields.UserGuid;
        return Task.FromResult(ReadAll().LastOrDefault(a => a.UserType == userSource.UserType && a.UserKey.EqualsIgnoringCase(userSource.UserKey) && !a.Deleted
                                                            && (guid == null || a.UserGuid == guid)));
    }

    /// <summary>
    /// Looks for a different non-deleted user with the same type and key but another guid. Without
    /// a guid there is nothing to compare, so the result is null.
    /// </summary>
    public Task<ServerUser?> FindAnotherAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var guid = userSource.UserModifiableFields.UserGuid;
        return Task.FromResult(guid == null
            ? null
            : ReadAll().LastOrDefault(a => a.UserType == userSource.UserType && a.UserKey.EqualsIgnoringCase(userSource.UserKey) && !a.Deleted && a.UserGuid != guid));
    }

    /// <summary>A user with no id yet gets the next free one.</summary>
    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // The store picks the id and passes it to the callback, which sets it on the user before
        // the record is written. Whatever Insert returns becomes the result.
        if (user.UserId == 0)
            return Task.FromResult(store.Insert(Table, id => user.With(a => a.UserId = id)));
        // A user that already has an id is written under that id's string key.
        store.Put(Table, user.UserId.ToString(), user);
        return Task.FromResult(user);
    }

    /// <summary>
    /// The match is by UserGuid alone, taking the first one found. An existing user keeps its
    /// display name and key and takes the requested username; otherwise a new user is built from
    /// the login with the requested guid. Saving through SaveAsync gives a new user its id.
    /// </summary>
    public async Task<UserCreateAndUpdateResult> AddOrUpdateBatchAsync(UserLoginCreateAndUpdateRequest request, CancellationToken cancellationToken)
    {
        var login = request.Login;
        var existing = ReadAll().FirstOrDefault(a => a.UserGuid == request.UserGuid);
        var user = existing?.Update(request.Username, existing.DisplayName, existing.UserKey)
                   ?? ServerUser.CreateNew(login.UserType, login.UserKey, request.Username, login.DisplayName, login.Email).With(a => a.UserGuid = request.UserGuid);
        return new UserCreateAndUpdateResult(await SaveAsync(user, cancellationToken));
    }

    public async Task UpdateFromActiveDirectoryAsync(ActiveDirectoryUser directoryUser, CancellationToken cancellationToken)
    {
        // Every user whose key matches ignoring case is updated, whatever its type or deleted
        // flag. Its own key is kept, while username, display name and email come from the
        // directory.
        foreach (var user in ReadAll().Where(a => a.UserKey.EqualsIgnoringCase(directoryUser.UserKey)))
            await SaveAsync(user.Update(directoryUser.Username, directoryUser.DisplayName, user.UserKey, directoryUser.Email), cancellationToken);
    }

    /// <summary>
    /// Reads the user, changes one field and writes the record back under the same key; an unknown
    /// id throws in Read before anything is written.
    /// </summary>
    public void SetUserDisplayName(int userId, string displayName) => store.Put(Table, userId.ToString(), Read(userId).With(a => a.DisplayName = displayName));

    public void SetUserEmail(int userId, string email) => store.Put(Table, userId.ToString(), Read(userId).With(a => a.Email = email));

    public void SetUserEmail2(int userId, string email) => store.Put(Table, userId.ToString(), Read(userId).With(a => a.EMail2 = email));

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        store.Delete(Table, userId.ToString());
        return Task.CompletedTask;
    }
}
