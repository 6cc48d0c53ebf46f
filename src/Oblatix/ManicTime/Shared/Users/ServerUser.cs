namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server, as the users' store keeps it. The update methods return a changed copy.
/// </summary>
public class ServerUser
{
    public int UserId { get; set; }
    public int Id => UserId;
    public Guid UserGuid { get; set; }
    public string UserType { get; set; } = "";
    public string UserKey { get; set; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }

    /// <summary>The password's hash.</summary>
    public string? Password { get; set; }

    /// <summary>Set while the user is locked.</summary>
    public string? LockSecret { get; set; }
    public DateTime? LockTime { get; set; }
    public DateTime? UnlockTime { get; set; }
    public bool IsBuiltIn { get; set; }
    public bool Deleted { get; set; }
    public bool Deactivated { get; set; }
    public bool Archived { get; set; }

    public ServerUser With(Action<ServerUser> change)
    {
        var copy = (ServerUser)MemberwiseClone();
        change(copy);
        return copy;
    }
}
