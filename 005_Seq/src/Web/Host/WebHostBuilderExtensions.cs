/*
 * Sets up the web server: HTTP.sys when the API config selects it, otherwise Kestrel with one
 * listener per configured listen URI. HTTPS listeners use a per-endpoint certificate bundle from
 * the filesystem certificate store when one exists. Otherwise they search the local machine
 * certificate store by exact host name, then by a wildcard form of it. When the chain-serving
 * feature flag is on, TlsServeCertificateChain picks the leaf and self-issued roots from the
 * bundle and installs a certificate context, so the handshake carries the chain. Another flag can
 * force HTTP/2 on plain HTTP listeners, and a minimum request body data rate applies when
 * configured.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Seq.Config;
using Seq.Engine.Certificates;
using Seq.Features.Flags;
using Serilog;
using System.Linq;

namespace Seq.Web.Host;

static class TlsServeCertificateChain
{
    // Serve the certificate chain anchored to the bundle's own self-signed roots,
    // so a private CA certificate doesn't have to be trusted by the host.
    public static void Apply(
        HttpsConnectionAdapterOptions httpsOptions,
        X509Certificate2Collection chain,
        ILogger log)
    {
        // Example: a bundle of [root, intermediate, leaf-with-key] gives the leaf as certificate
        // and [root] as intermediateCertificates.
        var (certificate, intermediateCertificates) = Select(chain);
        httpsOptions.ServerCertificate = certificate;
        httpsOptions.ServerCertificateChain = chain;

        // A self-signed leaf keeps only the ServerCertificate and ServerCertificateChain
        // assignments above, and no OnAuthenticate hook is installed.
        if (IsSelfIssued(certificate))
        {
            log.Debug("Certificate {Subject} is self-signed; there is no chain to serve", certificate.Subject);
            return;
        }

        // With no self-issued certificate besides the leaf there are no anchors to build against,
        // so the defaults set above are left in place.
        if (intermediateCertificates.Count == 0)
        {
            log.Warning(
                "Certificate bundle for {Subject} contains no self-signed root certificate; the host's trust store will determine the certificate chain sent to clients",
                certificate.Subject);
            return;
        }

        // The self-issued certificates become the trust anchors for building the chain, and
        // sendTrustInHandshake false keeps that trust list out of the handshake.
        var trust = SslCertificateTrust.CreateForX509Collection(intermediateCertificates, sendTrustInHandshake: false);
        var context = SslStreamCertificateContext.Create(
            certificate,
            chain,
            offline: false,
            trust);

        // The logged intermediates come from the built context, so they show what will actually be
        // sent, not just what the bundle held.
        log.Information(
            "Serving certificate {Subject} with intermediate certificates {IntermediateSubjects}, anchored to {RootSubjects}",
            certificate.Subject,
            context.IntermediateCertificates.Select(c => c.Subject).ToArray(),
            intermediateCertificates.Select(c => c.Subject).ToArray());

        // The context is built once here and then reused on every TLS handshake for this listener.
        httpsOptions.OnAuthenticate = (_, sslOptions) => sslOptions.ServerCertificateContext = context;
    }

    // The leaf is the bundle's private-key certificate; the self-issued certificates are
    // the roots.
    internal static (X509Certificate2 Certificate, X509Certificate2Collection IntermediateCertificates) Select(
        X509Certificate2Collection chain)
    {
        if (chain.Count == 0)
        {
            throw new InvalidOperationException("The certificate bundle does not contain any certificates.");
        }

        // A bundle with no private-key certificate falls back to its first entry as the leaf.
        var certificate = chain.FirstOrDefault(c => c.HasPrivateKey) ?? chain[0];

        var intermediateCertificates = new X509Certificate2Collection();
        foreach (var cert in chain)
        {
            // Reference equality keeps the chosen leaf out of the list even when it is itself
            // self-issued.
            if (!ReferenceEquals(cert, certificate) && IsSelfIssued(cert))
            {
                intermediateCertificates.Add(cert);
            }
        }

        return (certificate, intermediateCertificates);
    }

    /// <summary>
    /// Compares the raw encoded subject and issuer bytes, so names that are equal but encoded
    /// differently do not count as self-issued.
    /// </summary>
    static bool IsSelfIssued(X509Certificate2 certificate) =>
        certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData);
}

static class WebHostBuilderExtensions
{
    public static IWebHostBuilder UsePlatformHost(
        this IWebHostBuilder builder,
        SeqApiConfig apiConfig,
        PlatformHostConfiguration configuration,
        IFilesystemCertificateStore certificateStore,
        IFeatureFlags featureFlags)
    {
        var log = Log.ForContext(typeof(WebHostBuilderExtensions));

        if (apiConfig.GetWebServer() == WebServerName.HttpSys)
        {
            log.Information("Configuring HTTP.sys web server");

            return builder
                .UseHttpSys(options =>
                {
                    // The caller's Windows startup hook runs after these defaults, so it can
                    // override any of them.
                    options.EnableResponseCaching = false;
                    options.AllowSynchronousIO = true;
                    options.EnableKernelResponseBuffering = true;

                    configuration.OnWindowsStartup(options);
                })
                .UseUrls(apiConfig.ListenUris.Select(uri => uri.Replace("://localhost", "://+")).ToArray());
        }

        return builder
            .UseKestrel(options =>
            {
                options.AddServerHeader = false;
                options.AllowSynchronousIO = true;
            })
            .ConfigureKestrel(options =>
            {
                foreach (var listenUri in apiConfig.ListenUris)
                {
                    var apiListenUri = new Uri(listenUri);

                    // Host names, including "localhost", listen on all IPv4 interfaces; only
                    // literal IP hosts bind a specific address.
                    var address = apiListenUri.HostNameType switch
                    {
                        UriHostNameType.Basic => IPAddress.Any, 
                        UriHostNameType.Dns => IPAddress.Any, 
                        UriHostNameType.IPv4 => IPAddress.Parse(apiListenUri.Host),
                        UriHostNameType.IPv6 => IPAddress.Parse(apiListenUri.Host),
                        _ => throw new NotSupportedException($"Listen URI type `{apiListenUri.HostNameType}` is not supported.")
                    };

                    // The scheme check ignores case, and every other scheme falls through to a
                    // plain HTTP listener.
                    if (apiListenUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                    {
                        // Prefer a certificate bundle with intermediate certificates if it
                        // exists for this endpoint, so the full chain can be served
                        if (certificateStore.TryGetCertificateBundleByEndpoint(apiListenUri, out var bundle))
                        {
                            options.Listen(address, apiListenUri.Port, listenOptions =>
                            {
                                // The flag is read when the listener is configured, so a change
                                // takes effect only when listeners are set up again.
                                if (featureFlags.IsEnabled(FeatureFlag.TlsServeCertificateChain))
                                {
                                    log.Information("Serving certificate chain from {BundleFilename} on {ListenUri}", bundle.Filename, apiListenUri);

                                    // The chain is read from the bundle when Kestrel configures
                                    // HTTPS for this listener, and Apply then decides whether the
                                    // full chain is served.
                                    listenOptions.UseHttps(httpsOptions =>
                                        TlsServeCertificateChain.Apply(httpsOptions, bundle.GetCertificateChain(), log));
                                }
                                else
                                {
                                    // Without the flag only the bundle's single certificate is
                                    // used, with no explicit chain.
                                    listenOptions.UseHttps(bundle.GetCertificate());
                                }
                            });
                        }
                        else
                        {
                            // Fall back to the legacy certificate store search
                            options.Listen(address, apiListenUri.Port, listenOptions =>
                            {
                                listenOptions.UseHttps(LoadCertificate(apiListenUri));
                            });
                        }
                    }
                    else
                    {
                        options.Listen(address, apiListenUri.Port, listenOptions =>
                        {
                            // HTTP/2 only on a plain listener means clients must speak HTTP/2 with
                            // prior knowledge; HTTP/1.1 requests there fail.
                            if (featureFlags.IsEnabled(FeatureFlag.TestKestrelForceHttp2))
                            {
                                log.Information("Forcing HTTP/2 protocol on {ListenUri}", apiListenUri);

                                listenOptions.Protocols = HttpProtocols.Http2; 
                            }
                        });
                    }
                }

                // A null rate removes Kestrel's minimum body data rate entirely; otherwise the
                // rate applies after the configured grace period.
                options.Limits.MinRequestBodyDataRate = apiConfig.MinRequestBodyDataRateBytesPerSecond == null
                    ? null
                    : new MinDataRate(
                        apiConfig.MinRequestBodyDataRateBytesPerSecond.Value,
                        TimeSpan.FromMilliseconds(apiConfig.MinRequestBodyDataRateGracePeriodMilliseconds));
            });
    }

    static X509Certificate2 LoadCertificate(Uri apiListenUri)
    {
        // Any exception from the exact-subject lookup triggers the wildcard attempt, and the
        // original exception is rethrown when no wildcard form exists.
        try
        {
            // Try and match explicitly first
            return CertificateLoader.LoadFromStoreCert(apiListenUri.Host, StoreName.My.ToString(), StoreLocation.LocalMachine, true);
        }
        catch
        {
            // Otherwise try and match as wildcard
            if (TryFormWildcardSubjectName(apiListenUri.Host, out var wildcardHostname))
            {
                var log = Log.ForContext(typeof(WebHostBuilderExtensions));
                log.Information(
                    "A certificate with subject {Hostname} was not found; trying wildcard match {WildcardHostname}",
                    apiListenUri.Host,
                    wildcardHostname);

                // An exception from the wildcard lookup propagates in place of the one from the
                // exact match.
                return CertificateLoader.LoadFromStoreCert(wildcardHostname, StoreName.My.ToString(), StoreLocation.LocalMachine, true);
            }

            throw;
        }
    }

    public static bool TryFormWildcardSubjectName(string hostname, [NotNullWhen(true)] out string? wildcardHostname)
    {
        // A name with no dot (such as "localhost") or a leading dot has no first label to replace,
        // so no wildcard is formed.
        if (!hostname.Contains('.') || hostname.StartsWith('.'))
        {
            wildcardHostname = null;
            return false;
        }

        // Replaces the first label with "*": "seq.example.com" becomes "*.example.com", and "a.b"
        // becomes "*.b".
        wildcardHostname = new System.Text.RegularExpressions.Regex("^[^.]+").Replace(hostname, "*");
        return true;
    }
}
