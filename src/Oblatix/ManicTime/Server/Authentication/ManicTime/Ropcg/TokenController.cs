/*
 * Handles posts to the token endpoint at Uris.TokenPath. Post accepts only grant_type password and
 * checks the credentials through UserSignIn. On success it signs in a principal that carries the
 * user's id and name under the bearer-token scheme, whose handler writes the token response.
 * Failures return 400 with an error code.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Links;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

/// <summary>The resource-owner password grant: a form post that the bearer-token handler answers with a token.</summary>
[Route(Uris.TokenPath)]
public class TokenController(UserSignIn userSignIn) : Controller
{
    [HttpPost]
    [Route("")]
    public async Task<IActionResult> Post(
        [FromForm(Name = "grant_type")] string? grantType, [FromForm] string? username, [FromForm] string? password,
        CancellationToken cancellationToken)
    {
        // Any other or missing grant type is rejected before the credentials are looked at.
        if (grantType != "password")
            return BadRequest(new { error = "unsupported_grant_type" });

        var user = await userSignIn.FindUserAsync(username, password, cancellationToken);
        if (user == null)
            return BadRequest(new { error = "invalid_grant" });

        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)],
            BearerTokenDefaults.AuthenticationScheme);
        return SignIn(new ClaimsPrincipal(identity), BearerTokenDefaults.AuthenticationScheme);
    }
}
