/*
 * Converts a System.Net authentication scheme flag set into the matching http.sys flag set. It
 * tests each flag in a lookup table against the input and ORs together the mapped values of every
 * flag present.
 */
using System.Net;
using Microsoft.AspNetCore.Server.HttpSys;

namespace Seq.Web.Host;

public static class AuthenticationSchemesExtensions
{
    /// <summary>
    /// Only these four flags are translated; any other bits set in the input contribute nothing to
    /// the result.
    /// </summary>
    static readonly Dictionary<System.Net.AuthenticationSchemes, Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes> _mapping =
        new()
        {
            [System.Net.AuthenticationSchemes.None] = Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.None,
            [System.Net.AuthenticationSchemes.Basic] = Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.Basic,
            [System.Net.AuthenticationSchemes.Negotiate] = Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.Negotiate,
            [System.Net.AuthenticationSchemes.Ntlm] = Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.NTLM
        };

    public static Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes ToHttpSysAuthenticationSchemes(this System.Net.AuthenticationSchemes schemes)
    {
        Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes? result = null;
        foreach (var mapping in _mapping)
        {
            // A flag matches only when all of its bits are present. For Basic|Negotiate, both the
            // Basic and Negotiate entries match and their http.sys values are combined.
            if ((schemes & mapping.Key) == mapping.Key)
            {
                // The result starts as null and is seeded with 0 on the first match before OR-ing.
                result = (result ?? 0) | mapping.Value;
            }
        }

        if (result == null)
        {
            throw new Exception($"The authentication schemes {schemes} are not recognized for http.sys");
        }

        return result.Value;
    }
}
