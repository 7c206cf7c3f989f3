/*
 * Sets up HTTP.sys hosting on Windows, anonymous at first, and keeps the options so that
 * integrated authentication can be turned on later. The constructor picks the scheme from
 * configuration. OnWindowsStartup must run once before OnIntegratedAuthenticationRequest has any
 * effect. The first request after that switches the shared options to the configured scheme and
 * sends the matching WWW-Authenticate challenges.
 */
using System.Net;
using Microsoft.AspNetCore.Server.HttpSys;
using Seq.Config;
using Serilog;
using AuthenticationSchemes = System.Net.AuthenticationSchemes;
using HttpSysAuthenticationSchemes = Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes;

namespace Seq.Web.Host;

class PlatformHostConfiguration
{
    readonly AuthenticationSchemes _integratedAuthenticationScheme;
    /// <summary>
    /// Stays null until OnWindowsStartup runs; while it is null, OnIntegratedAuthenticationRequest
    /// does nothing.
    /// </summary>
    volatile HttpSysOptions? _httpSysOptions;

    public PlatformHostConfiguration(SeqConfig config)
    {
        _integratedAuthenticationScheme = GetIntegratedAuthenticationScheme(config);
    }

    static AuthenticationSchemes GetIntegratedAuthenticationScheme(SeqConfig config)
    {
        // An unset scheme falls back to IntegratedWindowsAuthentication, and only a different
        // choice is logged.
        var integratedAuthenticationScheme = config.Api.IntegratedAuthenticationScheme ?? AuthenticationSchemes.IntegratedWindowsAuthentication;
        if (integratedAuthenticationScheme != AuthenticationSchemes.IntegratedWindowsAuthentication)
        {
            Log.Information("This system is configured to use the {IntegratedAuthenticationScheme} integrated authentication scheme", integratedAuthenticationScheme);
        }

        return integratedAuthenticationScheme;
    }

    public void OnWindowsStartup(HttpSysOptions options)
    {
        // The repeat-call check comes before the null check, so a second call throws even when its
        // argument is null.
        if (_httpSysOptions is not null) throw new InvalidOperationException("Startup method cannot be called more than once.");
        _httpSysOptions = options ?? throw new ArgumentNullException(nameof(options));

        options.Authentication.AllowAnonymous = true;
        options.Authentication.Schemes = HttpSysAuthenticationSchemes.None;
        // For example, 8 processors allow 80 pending accepts.
        options.MaxAccepts = 10 * Environment.ProcessorCount;
        options.Timeouts.IdleConnection = TimeSpan.FromSeconds(5);
        options.Timeouts.RequestQueue = TimeSpan.FromSeconds(30);
    }

    public void OnIntegratedAuthenticationRequest(Response response)
    {
        // Reading the volatile field once means the check and the update both act on the same
        // options object.
        var httpSysOptions = _httpSysOptions;
        // The switch happens only while the schemes are still None, so later calls neither change
        // them again nor send the header again.
        if (httpSysOptions is { Authentication.Schemes: HttpSysAuthenticationSchemes.None })
        {
            Log.Information("Switching on Windows integrated authentication");
            httpSysOptions.Authentication.Schemes = _integratedAuthenticationScheme.ToHttpSysAuthenticationSchemes();

            var challenges = new List<string>();
            if (httpSysOptions.Authentication.Schemes.HasFlag(AuthenticationSchemes.Ntlm.ToHttpSysAuthenticationSchemes()))
                challenges.Add("NTLM");
            if (httpSysOptions.Authentication.Schemes.HasFlag(AuthenticationSchemes.Negotiate.ToHttpSysAuthenticationSchemes()))
                challenges.Add("Negotiate");

            // The header holds one challenge for each scheme flag found; if neither flag is set,
            // the list is empty.
            response.SetHeader("WWW-Authenticate", new (challenges.ToArray()));
        }
    }
}
