/*
 * Wraps ASP.NET Core Identity's PasswordHasher with one shared placeholder user object, so a hash
 * never depends on which user it belongs to.
 */
using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security;

public class PasswordHasher
{
    private static readonly PasswordHasher<object> s_hasher = new();
    private static readonly object s_user = new();

    public string HashPassword(string password) => s_hasher.HashPassword(s_user, password);

    /// <summary>
    /// A null hash never verifies, and a SuccessRehashNeeded result counts as a match.
    /// </summary>
    public bool VerifyPassword(string? hash, string password) =>
        hash != null && s_hasher.VerifyHashedPassword(s_user, hash, password) != PasswordVerificationResult.Failed;
}
