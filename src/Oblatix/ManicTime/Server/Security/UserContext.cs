using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Infra;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>The user that the current flow acts for.</summary>
public class UserContext(ServerUser user, AuthorizationToken token, SettingsScope scope)
{
    public ServerUser User { get; } = user;
    public AuthorizationToken Token { get; } = token;
    public SettingsScope Scope { get; } = scope;
}

public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext context);

    /// <summary>Runs the task as the given user.</summary>
    Task UserContextScopeAsync(int userId, CancellationToken cancellationToken, Func<Task> task);
}

/// <summary>
/// The current user: the one a scope was created for, else the signed-in user of the HTTP request.
/// The built-in administrator is authorized for every operation; other users for their server
/// roles' operations.
/// </summary>
public class UserContextAccessor(IHttpContextAccessor httpContextAccessor, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase)
    : IAuthorizationTokenAccessor, IUserAccessor, IUserContextScopeFactory
{
    private static readonly AsyncLocal<UserContext?> s_current = new();

    public AuthorizationToken Token => Current?.Token ?? AuthorizationToken.NotSet;

    public ServerUser User => Current?.User ?? throw new UnauthorizedAccessException("No user is signed in.");

    private UserContext? Current => s_current.Value ?? FromRequest();

    public IDisposable Create(UserContext context)
    {
        var previous = s_current.Value;
        var previousScope = GlobalAppSettings.CurrentScope;
        s_current.Value = context;
        GlobalAppSettings.CurrentScope = context.Scope;
        return new Scope(() =>
        {
            s_current.Value = previous;
            GlobalAppSettings.CurrentScope = previousScope;
        });
    }

    public async Task UserContextScopeAsync(int userId, CancellationToken cancellationToken, Func<Task> task)
    {
        using (Create(await LoadContextAsync(userId, cancellationToken) ?? throw new InvalidOperationException("No user " + userId + ".")))
            await task();
    }

    /// <summary>The user's context: the stored user, its token and its settings scope; null for an unknown id.</summary>
    private async Task<UserContext?> LoadContextAsync(int userId, CancellationToken cancellationToken)
    {
        var user = (await userDatabase.GetUsersAsync(cancellationToken, userId)).SingleOrDefault();
        return user == null ? null : new UserContext(user, await CreateTokenAsync(user, cancellationToken), SettingsScopes.User(userId));
    }

    public async Task<AuthorizationToken> CreateTokenAsync(ServerUser user, CancellationToken cancellationToken)
    {
        if (user.IsBuiltIn) return AuthorizationToken.All;
        var roles = await serverRoleDatabase.GetAllAsync(cancellationToken);
        return new AuthorizationToken(roles.Where(a => a.UserIds.Contains(user.UserId)).SelectMany(a => a.Operations).ToHashSet());
    }

    private UserContext? FromRequest()
    {
        var httpContext = httpContextAccessor.HttpContext;
        if (httpContext == null || !int.TryParse(httpContext.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
            return null;
        if (httpContext.Items[typeof(UserContext)] is UserContext cached)
            return cached;
        var context = LoadContextAsync(userId, CancellationToken.None).GetAwaiter().GetResult();
        httpContext.Items[typeof(UserContext)] = context;
        return context;
    }
}
