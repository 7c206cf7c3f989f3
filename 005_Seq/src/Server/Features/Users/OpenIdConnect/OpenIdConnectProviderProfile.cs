/*
 * Base for provider-specific claim reading. Subclasses supply settings parsing and may override
 * how the email, verification status and unique id are found, while the defaults use the standard
 * claim types.
 */
using System.Security.Claims;
using Seq.Data.Settings;
using Seq.Server.Features.Encryption;
using Serilog;

namespace Seq.Server.Features.Users.OpenIdConnect;

abstract class OpenIdConnectProviderProfile
{
    public abstract OpenIdConnectSettings ReadSettings(IReadOnlyConfiguration configuration, IPortableEncryption encryption);

    public virtual string? FindEmailClaim(ClaimsPrincipal claimsPrincipal)
    {
        return claimsPrincipal.FindFirstValue(ClaimTypes.Email);
    }

    public virtual bool IsEmailVerified(ClaimsPrincipal claimsPrincipal)
    {
        var emailVerifiedClaim = claimsPrincipal.FindFirstValue("email_verified");
        if (emailVerifiedClaim == null)
            Log.Warning("Identity successfully authenticated, but the OpenID Connect provider did not supply the `email_verified` claim.");

        // Only the exact, case-sensitive string "true" counts, so a missing claim or "True" is
        // treated as unverified.
        return "true".Equals(emailVerifiedClaim);
    }

    public virtual string? FindUniqueIdClaim(ClaimsPrincipal claimsPrincipal)
    {
        return claimsPrincipal.FindFirstValue(ClaimTypes.NameIdentifier);
    }
}
