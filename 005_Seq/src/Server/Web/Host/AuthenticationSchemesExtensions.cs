/*
 * Translates System.Net authentication scheme flags into the http.sys server's own flag enum, one
 * known flag at a time through a fixed lookup table, because the two enums don't share numeric
 * values.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Seq.Server.Web.Host;

public static class AuthenticationSchemesExtensions
{
    /// <summary>
    /// Covers four schemes; any other bits in the input, such as Digest, are ignored by the
    /// conversion.
    /// </summary>
    static readonly Dictionary<AuthenticationSchemes, Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes> _mapping = new ()
    {
        {AuthenticationSchemes.None, Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.None},
        {AuthenticationSchemes.Basic, Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.Basic},
        {AuthenticationSchemes.Negotiate, Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.Negotiate},
        {AuthenticationSchemes.Ntlm, Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.NTLM}
    };

    /// <summary>
    /// Converts a set of AuthenticationSchemes flags from <see cref="AuthenticationSchemes"/> to <see cref="Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes"/>.
    /// </summary>
    /// <param name="schemes">The source AuthenticationSchemes flags.</param>
    /// <returns>The corresponding Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes flags.</returns>
    public static Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes ToHttpSysAuthenticationSchemes(this AuthenticationSchemes schemes)
    {
        Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes? result = null;
        
        foreach (var kvp in _mapping)
        {
            // A key matches only when all its bits are set in the input; None is zero, so its
            // entry always matches and adds no bits. For example, IntegratedWindowsAuthentication
            // (Negotiate plus Ntlm) yields Negotiate | NTLM.
            if ((schemes & kvp.Key) == kvp.Key) // Check if the flag is set in the input
            {
                result = (result ?? 0) | kvp.Value;
            }
        }

        if (result == null)
        {
            throw new Exception($"The authentication schemes {schemes} are not recognized for http.sys");
        }
            
        return result.Value;
    }
}
