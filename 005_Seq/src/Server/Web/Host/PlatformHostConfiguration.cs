/*
 * Holds the http.sys options captured at startup and the integrated authentication scheme chosen
 * from configuration, so that Windows authentication can stay off until a request asks for it.
 * OnWindowsStartup must run first; it records the options and sets an anonymous, no-scheme
 * baseline. OnIntegratedAuthenticationRequest later switches the stored options to the configured
 * schemes once and advertises them in a WWW-Authenticate header.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.Extensions.Primitives;
using Seq.Config;
using Serilog;
using AuthenticationSchemes = System.Net.AuthenticationSchemes;

namespace Seq.Server.Web.Host
{
    /// <summary>
    /// Manages Windows-specific host configuration through the <see cref="HttpSysOptions"/> class.
    /// </summary>
    class PlatformHostConfiguration
    {
        readonly AuthenticationSchemes _integratedAuthenticationScheme;
        /// <summary>
        /// Written once at startup and read from request threads afterwards; null until
        /// OnWindowsStartup has run.
        /// </summary>
        volatile HttpSysOptions _httpSysOptions;

        public PlatformHostConfiguration(SeqConfig config)
        {
            _integratedAuthenticationScheme = GetIntegratedAuthenticationScheme(config);
        }

        static AuthenticationSchemes GetIntegratedAuthenticationScheme(SeqConfig config)
        {
            // An unset configured scheme falls back to IntegratedWindowsAuthentication; only a
            // non-default choice is logged.
            var result = config.Api.IntegratedAuthenticationScheme ?? AuthenticationSchemes.IntegratedWindowsAuthentication;

            if (result != AuthenticationSchemes.IntegratedWindowsAuthentication)
            {
                Log.Information("This system is configured to use the {IntegratedAuthenticationScheme} integrated authentication scheme", result);
            }

            return result;
        }

        public void OnWindowsStartup(HttpSysOptions options)
        {
            if (_httpSysOptions != null)
                throw new InvalidOperationException("Startup method cannot be called more than once.");
        
            // Store the options to allow scheme changes later.
            _httpSysOptions = options ?? throw new ArgumentNullException(nameof(options));
        
            options.Authentication.AllowAnonymous = true;
            options.Authentication.Schemes = Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.None;
            // Pending accepts scale with core count, for example 80 on an eight-core machine.
            options.MaxAccepts = 10 * Environment.ProcessorCount;
            options.Timeouts.IdleConnection = TimeSpan.FromSeconds(5);
            options.Timeouts.RequestQueue = TimeSpan.FromSeconds(30);
        }

        public void OnIntegratedAuthenticationRequest(Response response)
        {
            // Does nothing when OnWindowsStartup hasn't stored options.
            if (_httpSysOptions is not { Authentication: not null } options)
                return;
            
            // Only the first call that finds schemes at None switches them on and sets the header;
            // later calls find schemes already set and return without touching the response.
            if (options.Authentication.Schemes == Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.None)
            {
                Log.Information("Switching on Windows integrated authentication");
                options.Authentication.Schemes = _integratedAuthenticationScheme.ToHttpSysAuthenticationSchemes();

                var authenticateHeader = new List<string>();
                // With the default Negotiate plus Ntlm, both checks pass and the header carries
                // the values NTLM and Negotiate.
                if (options.Authentication.Schemes.HasFlag(AuthenticationSchemes.Ntlm.ToHttpSysAuthenticationSchemes()))
                    authenticateHeader.Add("NTLM");
                if (options.Authentication.Schemes.HasFlag(AuthenticationSchemes.Negotiate.ToHttpSysAuthenticationSchemes()))
                    authenticateHeader.Add("Negotiate");
                response.SetHeader("WWW-Authenticate", new StringValues(authenticateHeader.ToArray()));
            }
        }
    }
}
