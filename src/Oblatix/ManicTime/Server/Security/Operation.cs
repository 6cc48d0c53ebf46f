using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>What a signed-in user may do; server roles grant operations.</summary>
public enum Operation
{
    CreateSetup,
    EditScreenshotsSettings,
    EditSettings,
    EditTimelines,
    ViewUsers
}

public class AuthorizationToken(IReadOnlySet<Operation> operations)
{
    /// <summary>No user: nothing is authorized.</summary>
    public static AuthorizationToken NotSet { get; } = new(new HashSet<Operation>());

    /// <summary>The built-in administrator's token: every operation is authorized.</summary>
    public static AuthorizationToken All { get; } = new(Enum.GetValues<Operation>().ToHashSet());

    public IReadOnlySet<Operation> Operations { get; } = operations;

    public bool IsAuthorized(Operation operation) => Operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException("Operation " + operation + " is not authorized.");
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public interface IUserAccessor
{
    ServerUser User { get; }
}
