using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Where a user comes from: the server's own sign-in, a Windows account, a remote directory.</summary>
public interface IUserSource
{
    int UserId { get; set; }
    string UserType { get; }
    string UserKey { get; }
    string? Username { get; }
    UserModifiableFields UserModifiableFields { get; }

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>What the source may change on its user: the name, and the GUID it knows the user by.</summary>
public class UserModifiableFields
{
    public string? Name { get; set; }
    public Guid? UserGuid { get; set; }
}

public class UserDetails(string name, string? email)
{
    public string Name { get; } = name;
    public string? Email { get; } = email;
}

/// <summary>A user of the server's own sign-in type, keyed by the lower-cased user name.</summary>
public class ManicTimeUser(
    string username,
    string? displayName = null,
    string? password = null,
    string? token = null,
    string? cookieSecret = null,
    string? lockSecret = null,
    string? passwordResetSecret = null) : IUserSource
{
    public const string Type = "ManicTime";

    public int UserId { get; set; }
    public string UserType => Type;
    public string UserKey { get; } = username.ToLowerInvariant();
    public string? Username { get; } = username;
    public string? DisplayName { get; } = displayName;
    public string? Password { get; } = password;
    public string? Token { get; } = token;
    public string? CookieSecret { get; } = cookieSecret;
    public string? LockSecret { get; } = lockSecret;
    public string? PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; set; }
    public UserModifiableFields UserModifiableFields { get; } = new() { Name = displayName };

    /// <summary>The user name of this sign-in type is the user's e-mail address.</summary>
    public bool ValidateEmail() => MailAddress.TryCreate(Username, out _);

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(DisplayName ?? Username ?? "", Username));
}
