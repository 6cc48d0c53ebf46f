using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>Random tokens (URL-safe) for reset links, sign-in tokens and cookie secrets.</summary>
public class TokenGenerator
{
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>A reset token; its validity is kept with the user (reset secret and date), not in the token.</summary>
    public string GenerateToken(int userId, int passwordResetStateId, TimeSpan lifetime) => Generate();
}
