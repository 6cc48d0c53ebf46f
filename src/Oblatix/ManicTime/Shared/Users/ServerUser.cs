using MimeKit;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server, as the users' store keeps it. The update methods return a changed copy.
/// </summary>
public class ServerUser
{
    public int UserId { get; set; }
    public Guid UserGuid { get; set; }
    public string UserType { get; set; } = "";
    public string UserKey { get; set; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public string? EMail2 { get; set; }
    public string? DomainName { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }

    /// <summary>The password's hash.</summary>
    public string? Password { get; set; }

    /// <summary>Encrypted; the token and cookie secret that the sign-in hands out.</summary>
    public string? Token { get; set; }
    public string? CookieSecret { get; set; }

    /// <summary>Encrypted; set while the user is locked (invited and not yet unlocked).</summary>
    public string? LockSecret { get; set; }
    public DateTime? LockTime { get; set; }
    public DateTime? UnlockTime { get; set; }

    /// <summary>Encrypted; set by a forgotten-password request until the reset or its expiry.</summary>
    public string? PasswordResetSecret { get; set; }
    public DateTime? PasswordResetDate { get; set; }

    /// <summary>Counts the password resets, so that a reset token is bound to one state.</summary>
    public int PasswordResetStateId { get; set; }
    public string? MailError { get; set; }
    public bool EmailNotificationsDisabled { get; set; }
    public int? PrimaryTeamId { get; set; }
    public bool IsBuiltIn { get; set; }
    public bool Deleted { get; set; }
    public bool Deactivated { get; set; }
    public bool Archived { get; set; }

    /// <summary>The server's own address and mail sender, filled from the settings when the user is read.</summary>
    [JsonIgnore] public string? ApplicationUrl { get; set; }
    [JsonIgnore] public MailboxAddress? ApplicationNotificationsFromAddress { get; set; }

    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string? email,
        string? domainName = null, string? firstName = null, string? lastName = null, string? lockSecret = null) => new()
    {
        UserGuid = Guid.NewGuid(), UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName,
        Email = email, DomainName = domainName, FirstName = firstName, LastName = lastName, LockSecret = lockSecret,
        LockTime = lockSecret == null ? null : DateTime.UtcNow,
    };

    public ServerUser With(Action<ServerUser> change)
    {
        var copy = (ServerUser)MemberwiseClone();
        change(copy);
        return copy;
    }

    public ServerUser Archive() => With(a => a.Archived = true);

    public ServerUser Deactivate() => With(a => a.Deactivated = true);

    public ServerUser Delete() => With(a => a.Deleted = true);

    public ServerUser Lock(string lockSecret) => With(a => { a.LockSecret = lockSecret; a.LockTime = DateTime.UtcNow; });

    public ServerUser Unlock(string passwordHash, string? token, string? cookieSecret) => With(a =>
    {
        a.LockSecret = null;
        a.UnlockTime = DateTime.UtcNow;
        a.Password = passwordHash;
        a.Token = token;
        a.CookieSecret = cookieSecret;
    });

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        With(a => { a.PasswordResetSecret = passwordResetSecret; a.PasswordResetDate = passwordResetDate; });

    public ServerUser RemoveResetPassword() => With(a => { a.PasswordResetSecret = null; a.PasswordResetDate = null; });

    /// <summary>A new password, token and cookie secret; a pending reset is used up.</summary>
    public ServerUser ResetPasswordHard(string passwordHash, string token, string cookieSecret) => RemoveResetPassword().With(a =>
    {
        a.Password = passwordHash;
        a.Token = token;
        a.CookieSecret = cookieSecret;
        a.PasswordResetStateId++;
    });

    public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret) => ResetPasswordHard(passwordHash, token, cookieSecret);

    public ServerUser SetMailError(string? mailError) => With(a => a.MailError = mailError);

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => With(a => a.PrimaryTeamId = primaryTeamId);

    /// <summary>A null e-mail keeps the stored one.</summary>
    public ServerUser Update(string username, string displayName, string authenticationId, string? email = null) => With(a =>
    {
        a.Username = username;
        a.DisplayName = displayName;
        a.UserKey = authenticationId;
        a.Email = email ?? Email;
    });

    public UserLogin ToUserLogin() => new(UserGuid, UserType, UserKey, Username, DisplayName, Email);

    public UserLoginCreateAndUpdateRequest ToUserCreateAndUpdateRequest() => new(ToUserLogin());
}

/// <summary>The sign-in part of a user: what the batch create-and-update writes.</summary>
public record UserLogin(Guid UserGuid, string UserType, string UserKey, string Username, string DisplayName, string? Email);

public class UserLoginCreateAndUpdateRequest(UserLogin login)
{
    public Guid UserGuid { get; set; } = login.UserGuid;
    public string Username { get; set; } = login.Username;
    public UserLogin Login { get; } = login;
}

public record UserCreateAndUpdateResult(ServerUser Entity);

/// <summary>Which users GetAllAsync reads.</summary>
public class ServerUserFilter
{
    public bool ExcludeDeleted { get; set; }
    public bool ExcludeInactive { get; set; }
}

/// <summary>A user as the directory (Active Directory) knows it.</summary>
public record ActiveDirectoryUser(string UserKey, string Username, string DisplayName, string? Email);
