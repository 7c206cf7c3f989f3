/*
 * Holds the fixed list of accepted external provider names, a help-text description built from
 * them, and an exact, case-sensitive membership check.
 */
using System.Linq;

namespace Seq.Features.Users;

static class AuthenticationProviders
{
    public static string Description => "one of " + string.Join(", ", Supported.Select(p => $"`{p}`")) + ", or unset for username and password authentication";

    static readonly string[] Supported = ["Active Directory", "Microsoft Entra ID", "OpenID Connect"];

    public static bool IsSupported(string providerName)
    {
        return System.Array.IndexOf(Supported, providerName) != -1;
    }
}
