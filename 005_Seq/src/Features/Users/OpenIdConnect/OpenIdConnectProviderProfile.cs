/*
 * Base for per-provider OpenID Connect behaviour. Each subclass turns stored configuration into
 * settings, and the virtual claim readers decide which claims give the unique id and the email and
 * whether the email is verified. ReadSecret lets subclasses decrypt stored secrets without a
 * failed decryption aborting the whole settings read.
 */
using System.Security.Claims;
using Seq.Data.Settings;
using Seq.Data.Shared;
using Seq.Features.Encryption;
using Seq.Features.Users.OpenIdConnect.Credentials;
using Serilog;

namespace Seq.Features.Users.OpenIdConnect;

abstract class OpenIdConnectProviderProfile
{
    protected OpenIdConnectProviderProfile()
    {
    }

    public abstract OpenIdConnectSettings ReadSettings(IReadOnlyConfiguration configuration, IPortableEncryption encryption, EntraIdTrustedAuthorities trustedEntraIdAuthorities);
    
    protected static string? ReadSecret(IPortableEncryption encryption, SaltedCiphertext? ciphertext, string settingName)
    {
        // A missing ciphertext and a failed decryption both give null; a failure is logged with
        // the setting name and the exception.
        if (ciphertext == null)
            return null;

        try
        {
            return encryption.Decrypt(ciphertext);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The stored {SettingName} could not be decrypted", settingName);
            return null;
        }
    }
    
    public virtual string? FindEmailClaim(ClaimsPrincipal claimsPrincipal)
    {
        // https://identityserver4.readthedocs.io/en/latest/topics/add_apis.html?highlight=ClaimTypes.Email#requesting-an-access-token
        return claimsPrincipal.FindFirstValue(ClaimTypes.Email);
    }

    public virtual bool IsEmailVerified(ClaimsPrincipal claimsPrincipal)
    {
        // https://openid.net/specs/openid-connect-core-1_0.html#StandardClaims
        var claim = claimsPrincipal.FindFirstValue("email_verified");
        if (claim == null)
            Log.Warning("Identity successfully authenticated, but the OpenID Connect provider did not supply the `email_verified` claim.");

        // Only a claim that parses as true passes; a missing claim, "false" or text such as "yes"
        // returns false. bool.TryParse ignores case and surrounding whitespace, so " True "
        // passes.
        return bool.TryParse(claim, out var emailVerified) && emailVerified;
    }

    public virtual string? FindUniqueIdClaim(ClaimsPrincipal claimsPrincipal)
    {
        // NameIdentifier is the default unique id; a subclass can override this to use another
        // claim.
        return claimsPrincipal.FindFirstValue(ClaimTypes.NameIdentifier);
    }
}
