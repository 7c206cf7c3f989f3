/*
 * Lets a System-permission user try proposed authentication settings for Microsoft Entra ID,
 * OpenID Connect or Active Directory against the real provider. The posted values and the stored
 * settings are combined into ProposedAuthenticationSettings, and its AuthenticationProvider value
 * picks a tester. Each test then takes one slot from a process-wide quota of ten, runs inside an
 * audit operation that records selected setting values and any username, and its outcome is logged
 * and returned as JSON. The tester is created before a slot is taken, so a request naming an
 * unsupported provider is rejected without using up the quota.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model.Settings;
using Seq.Data.Security;
using Seq.Engine.Certificates;
using Seq.Features.Audit;
using Seq.Features.Encryption;
using Seq.Features.Flags;
using Seq.Features.Settings;
using Seq.Features.Users;
using Seq.Features.Users.ActiveDirectory;
using Seq.Features.Users.OpenIdConnect;
using Seq.Web.Security;
using Serilog;

namespace Seq.Web.Api;

[Route("api/settings/authtest")]
[SeqApiController(NoResourceGroup = true)]
class SettingsAuthTestController : SeqAspNetCoreController
{
    // The number of times any settings can be tested, process-wide, before a restart is required:
    const int MaxTestsPerProcess = 10;

    /// <summary>
    /// Used as a counter rather than a lock: slots are taken in Test and never given back, so once
    /// ten tests have started every later request gets 403 until the process restarts.
    /// </summary>
    static readonly SemaphoreSlim RemainingTests = new(MaxTestsPerProcess, MaxTestsPerProcess);

    // The authentication settings that are recorded in the audit log:
    static readonly string[] AuditedSettingNames =
    [
        "EntraIdAuthority",
        "EntraIdTenantId",
        "EntraIdClientId",
        "EntraIdCredentialType",
        "EntraIdManagedIdentityClientId",
        "EntraIdClientCertificateThumbprint",
        "EntraIdClientCertificateSubject",
        "OpenIdConnectAuthority",
        "OpenIdConnectClientId",
        "OpenIdConnectMetadataAddress"
    ];

    static readonly ILogger Log = Serilog.Log.ForContext<SettingsAuthTestController>();

    readonly Lazy<IFilesystemCertificateStore> _certificateStore;
    readonly Lazy<IFeatureFlags> _featureFlags;
    readonly Lazy<IAuditLog> _auditLog;
    readonly Lazy<EntraIdTrustedAuthorities> _trustedEntraIdAuthorities;
    readonly Lazy<SystemSettings> _settings;
    readonly Lazy<IPortableEncryption> _encryption;

    public SettingsAuthTestController(
        Lazy<IFilesystemCertificateStore> certificateStore,
        Lazy<IFeatureFlags> featureFlags,
        Lazy<IAuditLog> auditLog,
        Lazy<EntraIdTrustedAuthorities> trustedEntraIdAuthorities,
        Lazy<SystemSettings> settings,
        Lazy<IPortableEncryption> encryption)
    {
        _certificateStore = certificateStore;
        _featureFlags = featureFlags;
        _auditLog = auditLog;
        _trustedEntraIdAuthorities = trustedEntraIdAuthorities;
        _settings = settings;
        _encryption = encryption;
    }

    [HttpPost]
    [Route("")]
    [Demand(Permission.System)]
    public async Task<IActionResult> Test()
    {
        var posted = await ReadBodyAsync<SettingsValuesPart>();

        // Posted values are converted to setting names and passed with the stored settings and the
        // encryption service, and every GetString call below reads through this object.
        var settings = new ProposedAuthenticationSettings(SettingsController.ToSettingNames(posted.Settings), _settings.Value, _encryption.Value);
        var provider = settings.GetString("AuthenticationProvider");
        var tester = CreateTester(provider, posted);

        // A zero timeout makes WaitAsync return false at once when no slots remain, rather than
        // queueing the request.
        if (!await RemainingTests.WaitAsync(0))
            return Error(HttpStatusCode.Forbidden, "A restart is required before further tests can be performed.");

        using var operation = AuditOperation.Begin(_auditLog.Value, CurrentPrincipal, "Setting", "TestAuthenticationSettings",
            add =>
            {
                // Only the names in AuditedSettingNames are recorded, each mapped to its proposed
                // value; the Active Directory password from the request body is never passed to
                // add.
                add("Settings", AuditedSettingNames.ToDictionary(n => n, settings.GetString), true);
                if (tester.Username != null)
                    add("Username", tester.Username, false);
            },
            "Testing {AuthenticationProvider} authentication settings", provider);

        // The request's abort token is passed through, so the test is cancelled if the client
        // disconnects.
        var result = await tester.RunAsync(settings, HttpContext.RequestAborted);

        var outcome = result.Passed ? "passed" : "failed";
        if (result.Passed)
            Log.Information("Test of {AuthenticationProvider} authentication settings passed", provider);
        else
            Log.Information("Test of {AuthenticationProvider} authentication settings failed: {Error}", provider, result.Error);

        // Complete is reached only after RunAsync returns, whether the test passed or failed.
        operation.Complete("Authentication settings test {Outcome}", outcome);

        // A failed test still produces a JSON result, carrying Passed and Error, rather than an
        // error status.
        return Json(result);
    }

    AuthenticationSettingsTester CreateTester(string provider, SettingsValuesPart test)
    {
        // The cases match the provider's exact display strings. The OpenID Connect tester receives
        // the TestOidcAllowInsecureProvider flag state, and the Active Directory tester takes the
        // username and password from the request body.
        return provider switch
        {
            "Microsoft Entra ID" =>
                new EntraIdAuthenticationSettingsTester(GetApplicationBaseUrl(), _certificateStore.Value, _trustedEntraIdAuthorities.Value),
            "OpenID Connect" =>
                new OpenIdConnectAuthenticationSettingsTester(GetApplicationBaseUrl(), _featureFlags.Value.IsEnabled(FeatureFlag.TestOidcAllowInsecureProvider)),
            "Active Directory" =>
                new ActiveDirectoryAuthenticationSettingsTester(test.Username, test.Password),
            _ => throw new BadRequestException($"Settings for the `{provider}` authentication provider can't be tested on this server.", HttpStatusCode.BadRequest)
        };
    }
}
