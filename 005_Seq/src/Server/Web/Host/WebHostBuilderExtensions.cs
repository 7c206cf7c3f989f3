/*
 * Chooses and configures the web server from the API configuration. When the configured server is
 * HTTP.sys, it sets HTTP.sys options and listens on the configured URIs, with localhost turned
 * into a wildcard. Otherwise it uses Kestrel and opens one endpoint per listen URI. For HTTPS, a
 * certificate from the certificate store comes first; failing that, LoadCertificate searches the
 * machine store by host name and then retries with a wildcard name from
 * TryFormWildcardSubjectName.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Seq.Config;
using Seq.Engine.Certificates;
using Seq.Server.Features.Flags;
using Serilog;
using Seq.Server.Web.Host;

namespace Seq.Server.Web.Host;

static class WebHostBuilderExtensions
{
    public static IWebHostBuilder UsePlatformHost(
        this IWebHostBuilder builder,
        SeqApiConfig apiConfig,
        PlatformHostConfiguration configuration,
        IFilesystemCertificateStore certificateStore,
        IFeatureFlags featureFlags)
    {
        // Any value other than HttpSys leads to the Kestrel branch.
        var webServer = apiConfig.GetWebServer();
        var log = Log.ForContext(typeof(WebHostBuilderExtensions));

        if (webServer == WebServerName.HttpSys)
        {
            log.Information("Configuring HTTP.sys web server");
            return builder.UseHttpSys(options =>
            {
                options.EnableResponseCaching = false;
                options.AllowSynchronousIO = true;
                options.EnableKernelResponseBuffering = true;
                configuration.OnWindowsStartup(options);
            })
            .UseUrls(apiConfig.ListenUris
                .Select(
                    uri =>
                        // HTTP.sys listens on all hosts when specified as a wildcard, rather than a specific hostname
                        uri.Replace("://localhost", "://+"))
                .ToArray());
        }

        // Kestrel leaves out the Server response header and permits synchronous I/O.
        return builder
            .UseKestrel(options =>
            {
                options.AddServerHeader = false;
                options.AllowSynchronousIO = true;
            })
            .ConfigureKestrel(options =>
            {
                foreach (var apiListenUriString in apiConfig.ListenUris)
                {
                    var apiListenUri = new Uri(apiListenUriString);

                    // Host names bind to IPAddress.Any (IPv4 any-address), while IPv4 and IPv6
                    // literals bind to exactly that address; any other host type throws at
                    // startup.
                    var ipAddress = apiListenUri.HostNameType switch
                    {
                        UriHostNameType.Basic or UriHostNameType.Dns =>
                            IPAddress.Any,
                        UriHostNameType.IPv4 => IPAddress.Parse(apiListenUri.Host),
                        UriHostNameType.IPv6 => IPAddress.Parse(apiListenUri.Host),
                        _ => throw new
                                NotSupportedException($"Listen URI type `{apiListenUri.HostNameType}` is not supported.")
                    };

                    // The scheme comparison ignores case.
                    if (apiListenUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                    {
                        // First see if we have any Seq-managed certificates...
                        if (certificateStore.TryGetCertificateBundle(apiListenUri, out var bundle))
                        {
                            // A certificate bundle from the store takes priority over the
                            // operating system store.
                            options.Listen(ipAddress, apiListenUri.Port,
                                listenOptions =>
                                    listenOptions.UseHttps(bundle.GetCertificate()));
                        }
                        else
                        {
                            // For Linux-style config files...
                            options.Listen(ipAddress, apiListenUri.Port,
                                listenOptions =>
                                    listenOptions.UseHttps(LoadCertificate(apiListenUri)));
                        }
                    }
                    else
                    {
                        // Plain HTTP endpoints use Kestrel's default protocols unless the test
                        // flag forces HTTP/2 only.
                        options.Listen(ipAddress, apiListenUri.Port, listenOptions =>
                        {
                            if (featureFlags.IsEnabled(FeatureFlag.TestKestrelForceHttp2))
                            {
                                log.Information("Forcing HTTP/2 protocol on {ListenUri}", apiListenUri);
                                listenOptions.Protocols = HttpProtocols.Http2;
                            }
                        });
                    }
                }

                // When the rate is unset, null turns off Kestrel's minimum request body data rate;
                // otherwise the grace period is converted from milliseconds.
                options.Limits.MinRequestBodyDataRate =
                    apiConfig.MinRequestBodyDataRateBytesPerSecond is not null
                        ? new MinDataRate(apiConfig.MinRequestBodyDataRateBytesPerSecond.Value,
                            TimeSpan.FromMilliseconds(apiConfig.MinRequestBodyDataRateGracePeriodMilliseconds))
                        : null;
            });
    }

    /// <summary>
    /// Looks up LocalMachine\My by the URI's host, accepting invalid certificates. If that throws,
    /// it retries once with the wildcard form of the host; if the host has no wildcard form, the
    /// original exception is rethrown, and a failed wildcard lookup propagates its own exception.
    /// </summary>
    static X509Certificate2 LoadCertificate(Uri apiListenUri)
    {
        // Second, load certificates from operating system...
        X509Certificate2 certificate;

        try
        {
            certificate = CertificateLoader.LoadFromStoreCert(apiListenUri.Host,
                StoreName.My.ToString(),
                StoreLocation.LocalMachine,
                allowInvalid: true);
        }
        catch
        {
            // Kestrel will have thrown an exception above if it couldn't find a match; if the hostname has a wildcard
            // certificate in place, for example, the certificate loading above will fail.
            if (TryFormWildcardSubjectName(apiListenUri.Host, out var wildcardHostname))
            {
                var log = Log.ForContext(typeof(WebHostBuilderExtensions));
                log.Information("A certificate with subject {Hostname} was not found; trying wildcard match {WildcardHostname}",
                    apiListenUri.Host, wildcardHostname);

                certificate = CertificateLoader.LoadFromStoreCert(wildcardHostname,
                    StoreName.My.ToString(),
                    StoreLocation.LocalMachine,
                    allowInvalid: true);
            }
            else
            {
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
        }

        return certificate;
    }

    /// <summary>
    /// Replaces the first label with '*': "node1.corp.local" becomes "*.corp.local". It returns
    /// false for names with no dot, such as "localhost", and for names starting with '.'.
    /// </summary>
    public static bool TryFormWildcardSubjectName(string hostname,
        [NotNullWhen(true)] out string? wildcardHostname)
    {
        if (!hostname.Contains('.') || hostname.StartsWith('.'))
        {
            wildcardHostname = null;
            return false;
        }

        // The anchored pattern matches only the leading run of non-dot characters, so just the
        // first label is replaced.
        wildcardHostname = new Regex("^[^.]+").Replace(hostname, "*");
        return true;
    }
}
