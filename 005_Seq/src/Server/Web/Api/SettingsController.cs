/*
 * Exposes the server's system configuration as HTTP resources under api/settings. Reads turn a
 * route id into a Configuration property name, look it up by reflection on the current settings,
 * rewrite legacy names and values for clients that accept older API versions, and blank out
 * encrypted values. Writes check that the body's setting name matches the route id, migrate legacy
 * names, convert the value, apply it through the settings store with an audit record, then run
 * follow-up steps when the authentication provider or authentication switch changes. Per-setting
 * routes carry their own permission demands, while the catch-all {id} routes demand System.
 * Telemetry settings use a separate pair of endpoints that delegate to the telemetry controller.
 */
namespace Seq.Server.Web.Api;

using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Seq.Api;
using Seq.Api.Model;
using Seq.Api.Model.Settings;
using Seq.Data.Security;
using Seq.Data.Settings;
using Seq.Data.Shared;
using Seq.Data.Users;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Encryption;
using Seq.Server.Features.Licensing;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Telemetry;
using Seq.Server.Features.Users;
using Seq.Server.Features.Users.OpenIdConnect;
using Seq.Server.Web.Authentication;
using Seq.Server.Web.Host;
using Seq.Server.Web.Security;
using Serilog;

[Route("api/settings")]
partial class SettingsController : ResourceController
{
    static readonly ILogger Log = Serilog.Log.ForContext<SettingsController>();
    /// <summary>
    /// Supplies the live Configuration through Current and is the only path used here to change it,
    /// through Update.
    /// </summary>
    readonly Lazy<SystemSettings> _settings;
    readonly Lazy<TelemetryController> _telemetryController;
    readonly Lazy<SeqOidcAuthenticationScheme> _openIdConnectScheme;
    readonly Lazy<SessionList> _sessionList;
    readonly Lazy<IPortableEncryption> _encryption;
    readonly Lazy<UserChangeListener> _userChangeListener;
    readonly Lazy<OpenIdConnectIdentityMap> _identityMap;
    readonly Lazy<HostingConfiguration> _hostingConfiguration;
    readonly Lazy<LicenseStatusTracker> _licenseStatusTracker;
    readonly Lazy<IAuditLog> _auditLog;

    /// <summary>
    /// Every dependency is wrapped in Lazy, so it is only resolved when an action first reads its
    /// Value; an action that never touches, say, the identity map never creates it.
    /// </summary>
    public SettingsController(
        Lazy<SystemSettings> settings,
        Lazy<TelemetryController> telemetryController,
        Lazy<SeqOidcAuthenticationScheme> openIdConnectScheme,
        Lazy<SessionList> sessionList,
        Lazy<IPortableEncryption> encryption,
        Lazy<UserChangeListener> userChangeListener,
        Lazy<OpenIdConnectIdentityMap> identityMap,
        Lazy<HostingConfiguration> hostingConfiguration,
        Lazy<LicenseStatusTracker> licenseStatusTracker,
        Lazy<IAuditLog> auditLog) : base("settings")
    {
        _settings = settings;
        _telemetryController = telemetryController;
        _openIdConnectScheme = openIdConnectScheme;
        _sessionList = sessionList;
        _encryption = encryption;
        _userChangeListener = userChangeListener;
        _identityMap = identityMap;
        _hostingConfiguration = hostingConfiguration;
        _licenseStatusTracker = licenseStatusTracker;
        _auditLog = auditLog;
    }

    [HttpGet, Route("resources"), Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    [HttpGet, Route("internal-error-reporting"), Demand(Permission.System)]
    public IActionResult GetInternalErrorReporting()
    {
        // Status comes back through out parameters and is copied into the same settings part that
        // the PUT endpoint reads, so both directions share one body shape.
        _telemetryController.Value.GetTelemetryStatus(out var internalErrorReportingEnabled, out var replyEmail, out var usageTelemetryEnabled);

        var settings = new InternalErrorReportingSettingsPart
        {
            InternalErrorReportingEnabled = internalErrorReportingEnabled,
            ReplyEmail = replyEmail,
            UsageTelemetryEnabled = usageTelemetryEnabled
        };
        return Json(settings);
    }

    [HttpPut, Route("internal-error-reporting"), Demand(Permission.System)]
    public IActionResult UpdateInternalErrorReporting()
    {
        var settings = ReadBody<InternalErrorReportingSettingsPart>();

        var emailAddress = Normalize(settings.ReplyEmail);

        // The audit operation is begun before the change is attempted, so a failing
        // ConfigureTelemetry call still leaves a recorded, failed entry.
        using var op = AuditOperation.Begin(
            _auditLog.Value,
            CurrentPrincipal,
            "Setting",
            "TelemetryUpdate",
            "Updating telemetry settings {@EnabledTelemetry} reply email {ReplyEmail}",
            new { settings.UsageTelemetryEnabled, settings.InternalErrorReportingEnabled }, emailAddress);

        try
        {
            _telemetryController.Value.ConfigureTelemetry(
                emailAddress,
                settings.InternalErrorReportingEnabled,
                settings.UsageTelemetryEnabled
            );
        }
        catch (Exception ex)
        {
            // The failure is recorded on the audit operation and then rethrown, so the caller
            // still gets the error.
            op.Fail(ex, "Could not update telemetry settings");
            throw;
        }

        op.Complete("Telemetry settings updated");

        Log.Information("Telemetry settings updated");

        return Ok();
    }

    /// <summary>
    /// Literal routes like this one are chosen over the {id} catch-all, which lets each setting be
    /// read under its own permission instead of System.
    /// </summary>
    [HttpGet, Route("setting-isusagetelemetryenabled"), Demand(Permission.Read)]
    public IActionResult GetUsageTelemetryEnabled()
    {
        return GetSingle("setting-isusagetelemetryenabled");
    }

    [HttpGet, Route("setting-isactivedirectoryauthentication"), Demand(Permission.Public)]
    public IActionResult GetIsActiveDirectoryAuthentication()
    {
        // Deprecated. Exposed, for internal consumption only, until clients migrate.
        if (AcceptedApiVersion < 8)
            return GetSingle("setting-isactivedirectoryauthentication");

        // From API version 8 onward this legacy setting is hidden completely, even though
        // GetSingle could still compute it.
        return NotFound();
    }

    [HttpGet, Route("setting-authenticationprovider"), Demand(Permission.Public)]
    public IActionResult GetAuthenticationProvider()
    {
        return GetSingle("setting-authenticationprovider");
    }

    [HttpGet, Route("setting-isauthenticationenabled"), Demand(Permission.Public)]
    public IActionResult GetIsAuthenticationEnabled()
    {
        return GetSingle("setting-isauthenticationenabled");
    }

    [HttpGet, Route("setting-instancetitle"), Demand(Permission.Public)]
    public IActionResult GetInstanceTitle()
    {
        return GetSingle("setting-instancetitle");
    }

    /// <summary>
    /// Reading this flag needs Project permission, not System, because of this dedicated route.
    /// </summary>
    [HttpGet, Route("setting-requireapikeyforwritingevents"), Demand(Permission.Project)]
    public IActionResult GetRequireApiKeyForWritingEvents()
    {
        return GetSingle("setting-requireapikeyforwritingevents");
    }

    [HttpGet, Route("setting-servicenameexpression"), Demand(Permission.Read)]
    public IActionResult GetServiceNameExpression()
    {
        return GetSingle("setting-servicenameexpression");
    }

    [HttpGet, Route("setting-newusershowsignalids"), Demand(Permission.Organization)]
    public IActionResult GetNewUsersShowSignalsIds()
    {
        return GetSingle("setting-newusershowsignalids");
    }

    [HttpGet, Route("setting-newusershowqueryids"), Demand(Permission.Organization)]
    public IActionResult GetNewUsersShowQueryIds()
    {
        return GetSingle("setting-newusershowqueryids");
    }

    [HttpGet, Route("setting-newusershowdashboardids"), Demand(Permission.Organization)]
    public IActionResult GetNewUsersShowDashboardIds()
    {
        return GetSingle("setting-newusershowdashboardids");
    }

    [HttpGet, Route("setting-searchdurationseconds"), Demand(Permission.Read)]
    public IActionResult GetSearchDurationSeconds()
    {
        return GetSingle("setting-searchdurationseconds");
    }

    [HttpGet, Route("setting-rawpayloadmaximumcontentlength"), Demand(Permission.System)]
    public IActionResult GetRawPayloadMaximumContentLength()
    {
        return GetSingle("setting-rawpayloadmaximumcontentlength");
    }

    [HttpGet, Route("setting-raweventmaximumcontentlength"), Demand(Permission.System)]
    public IActionResult GetRawEventMaximumContentLength()
    {
        return GetSingle("setting-raweventmaximumcontentlength");
    }

    [HttpGet, Route("setting-checkforupdates"), Demand(Permission.System)]
    public IActionResult GetCheckForUpdates()
    {
        return GetSingle("setting-checkforupdates");
    }

    [HttpGet, Route("setting-minimumfreestoragespace"), Demand(Permission.System)]
    public IActionResult GetMinimumFreeStorageSpace()
    {
        return GetSingle("setting-minimumfreestoragespace");
    }

    [HttpGet, Route("setting-themestyles"), Demand(Permission.System)]
    public IActionResult GetThemeStyles()
    {
        return GetSingle("setting-themestyles");
    }

    /// <summary>
    /// Each PUT wrapper passes its own fixed id, and Update rejects a body whose Name maps to a
    /// different id, so this route cannot be used to change any other setting.
    /// </summary>
    [HttpPut, Route("setting-searchdurationseconds"), Demand(Permission.System)]
    public Task<IActionResult> UpdateSearchDurationSeconds()
    {
        return Update("setting-searchdurationseconds");
    }

    [HttpPut, Route("setting-requireapikeyforwritingevents"), Demand(Permission.Project)]
    public Task<IActionResult> UpdateRequireApiKeyForWritingEvents()
    {
        return Update("setting-requireapikeyforwritingevents");
    }

    [HttpPut, Route("setting-servicenameexpression"), Demand(Permission.Project)]
    public Task<IActionResult> ServiceNameExpression()
    {
        return Update("setting-servicenameexpression");
    }

    [HttpPut, Route("setting-newusershowsignalids"), Demand(Permission.Organization)]
    public Task<IActionResult> UpdateNewUsersShowSignalsIds()
    {
        return Update("setting-newusershowsignalids");
    }

    [HttpPut, Route("setting-newusershowqueryids"), Demand(Permission.Organization)]
    public Task<IActionResult> UpdateNewUsersShowQueryIds()
    {
        return Update("setting-newusershowqueryids");
    }

    [HttpPut, Route("setting-newusershowdashboardids"), Demand(Permission.Organization)]
    public Task<IActionResult> UpdateNewUsersShowDashboardIds()
    {
        return Update("setting-newusershowdashboardids");
    }

    [HttpPut, Route("setting-rawpayloadmaximumcontentlength"), Demand(Permission.System)]
    public Task<IActionResult> UpdateRawPayloadMaximumContentLength()
    {
        return Update("setting-rawpayloadmaximumcontentlength");
    }

    [HttpPut, Route("setting-raweventmaximumcontentlength"), Demand(Permission.System)]
    public Task<IActionResult> UpdateRawEventMaximumContentLength()
    {
        return Update("setting-raweventmaximumcontentlength");
    }

    [HttpPut, Route("setting-checkforupdates"), Demand(Permission.System)]
    public Task<IActionResult> UpdateCheckForUpdates()
    {
        return Update("setting-checkforupdates");
    }

    [HttpPut, Route("setting-minimumfreestoragespace"), Demand(Permission.System)]
    public Task<IActionResult> UpdateMinimumFreeStorageSpace()
    {
        return Update("setting-minimumfreestoragespace");
    }

    [HttpPut, Route("setting-themestyles"), Demand(Permission.System)]
    public Task<IActionResult> UpdateThemeStyles()
    {
        return Update("setting-themestyles");
    }

    /// <summary>
    /// The id is mapped to a Configuration property, except for the legacy names below that older
    /// clients still read as derived values.
    /// </summary>
    [HttpGet, Route("{id}"), Demand(Permission.System)]
    public IActionResult GetSingle(string id)
    {
        // For example "setting-instancetitle" gives "instancetitle", which the case-insensitive
        // lookup below matches to the InstanceTitle property.
        var name = ToSettingName(id);

        bool useProperty = true;
        object? value = null;
        if (AcceptedApiVersion < 8)
        {
            if ("IsActiveDirectoryAuthentication".Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                // A derived value: true only when the provider string is exactly "Active
                // Directory", so any other provider reads as false.
                value = _settings.Value.Current.AuthenticationProvider == "Active Directory";
                useProperty = false;
            }
            else if ("AutomaticallyGrantUserAccessToADAccounts".Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = _settings.Value.Current.AutomaticallyProvisionAuthenticatedUsers;
                useProperty = false;
            }
        }

        // Clients before API version 10 still use the AzureAD prefix; swapping it for EntraID lets
        // the lookup find the renamed property.
        if (AcceptedApiVersion < 10 && name.StartsWith("AzureAD", StringComparison.OrdinalIgnoreCase))
            name = name.Replace("AzureAD", "EntraID", StringComparison.OrdinalIgnoreCase);

        if (useProperty)
        {
            // IgnoreCase is required because the name comes from a lowercased id, not from the
            // property's declared casing.
            var property = typeof(Configuration).GetProperty(name, BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.Public);
            // An id that matches no public instance property returns 404 rather than an error.
            if (property == null)
                return NotFound();

            value = property.GetValue(_settings.Value.Current);

            // Do not send encrypted values
            if (value is SaltedCiphertext)
                value = null;
        }

        // Name echoes the id-derived (possibly renamed) name, not the property's declared casing.
        var resource = new SettingEntity
        {
            Id = id,
            Name = name,
            Value = value,
            Links = new LinkCollection
            {
                {"Self", Qualify("/" + id)},
                {"Group", Qualify("/resources")}
            }
        };

        return Json(resource);
    }

    [HttpPut, Route("{id}"), Demand(Permission.System)]
    public async Task<IActionResult> Update(string id)
    {
        var setting = ReadBody<SettingEntity>();
        // The route id is authoritative; any id sent in the body is discarded.
        setting.Id = null;

        // The body's Name must map back to the route id. Without this, a body naming a different
        // setting could be written through a route guarded by a lower permission such as Project.
        // A mismatch is audited as API misuse and rejected with 400.
        if (id != ToSettingId(setting.Name))
        {
            Seq.Server.Features.Audit.AuditOperation.Record(
                _auditLog.Value,
                CurrentPrincipal,
                "Integrity",
                "ApiMisuse",
                "Attempt to modify system setting {SettingName} using access through setting id {SettingId}",
                setting.Name, id);

            throw new BadRequestException("Invalid setting name.", System.Net.HttpStatusCode.BadRequest);
        }

        // Migration runs after the id check, so a legacy route id still matches its legacy body
        // name before that name is rewritten to the current property.
        MigrateSettingEntity(setting);

        var prop = typeof(Configuration).GetProperty(setting.Name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
        if (prop == null)
            return NotFound();

        // Properties without a setter are reported as read-only with 400 instead of failing during
        // SetValue.
        if (!prop.CanWrite)
            return BadRequest($"The setting `{setting.Name}` is read-only.");

        // The body value is converted to the property's type before the update, so the setter
        // receives a matching type.
        object? value = await ConvertToSettingTypeAsync(prop, setting.Value);

        // Declared outside the lambda because the callback chooses the audit operation once it can
        // see the old value.
        AuditOperation? op = null;

        try
        {
            _settings.Value.Update(s =>
            {
                var oldValue = prop.GetValue(s);
                // Writing the same value again is still applied but yields AuditOperation.None, so
                // no audit entry is created.
                if (Equals(oldValue, value))
                    op = AuditOperation.None;
                else
                    op = AuditOperation.Begin(
                        _auditLog.Value,
                        CurrentPrincipal,
                        "Setting",
                        "Update",
                        "Updating system setting {SettingName} from {OldValue} to {NewValue}",
                        setting.Name, oldValue, value);
                prop.SetValue(s, value);
            });
        }
        catch (Exception ex)
        {
            // op may still be null if the failure happened before the callback set it, hence the
            // conditional call.
            op?.Fail(ex, "Could not update system setting");
            throw;
        }

        // The null-forgiving operator relies on Update having run the callback, which sets op on
        // every path.
        op!.Complete("System setting updated");

        Log.Information("Updated system setting {SettingName}", setting.Name);

        // A provider change first reapplies the OpenID Connect scheme, then detaches the caller's
        // own external login link, so the stored user no longer points at the old provider.
        if (prop.Name == nameof(Configuration.AuthenticationProvider))
        {
            await _openIdConnectScheme.Value.ApplySettings();

            // If one was being used, deauthenticate this individual.
            if (CurrentPrincipal is User user)
            {
                user.AuthProvider = user.AuthProviderUniqueId = null;
                DocumentSession.Store(user);
                // Listeners are told about the change after the user is stored.
                _userChangeListener.Value.OnUpdated(user);
                Log.Information("Changed authentication; unlinked current user {Username} from their authentication provider", user.Username);
            }

            // The cast assumes this property holds a string. Switching to an OpenID Connect
            // provider drops every session, the cached identity map and this caller's auth cookie,
            // so everyone signs in again against the new provider.
            if (OpenIdConnectAuthenticator.IsOpenIdConnectProvider((string)value!))
            {
                // Once changed, forget about anyone who might have logged in via OpenID Connect in the past,
                // and pop the authentication cookie so that they definitely will rebind to OpenID.
                _sessionList.Value.Clear();
                _identityMap.Value.Invalidate();
                Response.Cookies.Delete(SeqOidcAuthenticationScheme.AuthCookieName(_hostingConfiguration.Value.InstanceName));
            }
        }

        // Turning authentication on or off changes what the license tracker reports, so it is
        // refreshed straight away.
        if (prop.Name == nameof(Configuration.IsAuthenticationEnabled))
            _licenseStatusTracker.Value.Refresh();

        // The response re-reads the setting through GetSingle, so it reflects the stored value
        // with the same version mapping and redaction as a GET.
        return GetSingle(id);
    }

    /// <summary>
    /// Rewrites a setting sent by an older client into current names and values, in place. Before
    /// version 8, the Active Directory flag becomes a provider string and the auto-grant flag
    /// becomes the provisioning property. Before version 10, Azure naming becomes Entra ID naming.
    /// </summary>
    void MigrateSettingEntity(SettingEntity setting)
    {
        if (AcceptedApiVersion < 8)
        {
            if ("IsActiveDirectoryAuthentication".Equals(setting.Name, StringComparison.OrdinalIgnoreCase))
            {
                setting.Name = nameof(Configuration.AuthenticationProvider);
                // Only a boxed true selects "Active Directory"; false, null or any other value
                // clears the provider.
                setting.Value = true.Equals(setting.Value) ? "Active Directory" : null;
            }
            else if ("AutomaticallyGrantUserAccessToADAccounts".Equals(setting.Name, StringComparison.OrdinalIgnoreCase))
            {
                setting.Name = nameof(Configuration.AutomaticallyProvisionAuthenticatedUsers);
            }
        }

        if (AcceptedApiVersion < 10)
        {
            if (setting.Name.Equals(nameof(Configuration.AuthenticationProvider), StringComparison.OrdinalIgnoreCase))
            {
                // The old provider display string maps to its new one; returning here skips the
                // prefix rename, which cannot apply to this name.
                if (setting.Value is string s && s == "Azure Active Directory")
                {
                    setting.Value = "Microsoft Entra ID";
                    return;
                }
            }

            // Replaces the AzureAD prefix with EntraID so the reflection lookup in Update finds
            // the current property.
            if (setting.Name.StartsWith("AzureAD", StringComparison.OrdinalIgnoreCase))
                setting.Name = setting.Name.Replace("AzureAD", "EntraID");
        }
    }

    protected override ResourceGroup DescribeResourceGroup()
    {
        var group = base.DescribeResourceGroup();
        // The generic Items link is dropped and replaced by one link per setting plus the
        // telemetry endpoint.
        group.Links.Remove("Items");

        foreach (var name in _settings.Value.Current.Names)
        {
            // A setting named "InstanceTitle" is linked as Qualify("/setting-instancetitle").
            group.Links.Add(name, Qualify("/" + ToSettingId(name)));
        }
        group.Links.Add("InternalErrorReporting", Qualify("/internal-error-reporting"));

        return group;
    }

    /// <summary>
    /// Lowercases the whole name, so "IsAuthenticationEnabled" becomes
    /// "setting-isauthenticationenabled"; several names could share an id if they differed only in
    /// case.
    /// </summary>
    static string ToSettingId(string name)
    {
        return "setting-" + name.ToLowerInvariant();
    }

    static string ToSettingName(string id)
    {
        // Removes every occurrence of "setting-", not just a leading one; an id without it passes
        // through unchanged and is then looked up as a property name directly.
        return id.Replace("setting-", "");
    }
}
