/*
 * Serves the HTTP API for reading and changing system settings, where each setting is addressed by
 * an id of the form "setting-" plus its lowercased name and backed by a public property of
 * Configuration found through a case-insensitive reflection table. Reads go through GetSingle,
 * which resolves the id, applies compatibility rewrites for older API versions and hides encrypted
 * values. Writes arrive through Update for one setting or Apply for many, and both funnel into
 * ApplyInternalAsync, which validates and converts every value before writing them all in one
 * SystemSettings.Update callback and auditing each real change. The set of changed names it
 * returns then decides whether authentication is reloaded, the current user unlinked and license
 * status refreshed. Every dependency is lazy, so each action builds only the services it touches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Settings;
using Seq.Data.Security;
using Seq.Data.Settings;
using Seq.Data.Shared;
using Seq.Data.Users;
using Seq.Features.Audit;
using Seq.Features.Encryption;
using Seq.Features.Licensing;
using Seq.Features.Settings;
using Seq.Features.Telemetry;
using Seq.Features.Users;
using Seq.Metastore;
using Seq.Web.Authentication;
using Seq.Web.Host;
using Seq.Web.Security;
using Serilog;
#nullable enable
namespace Seq.Web.Api;

[Route("api/settings")]
partial class SettingsController : ResourceController
{
    /// <summary>
    /// Built once from the names a fresh Configuration reports; the case-insensitive comparer lets
    /// a lowercased id such as "instancetitle" resolve to the InstanceTitle property, and
    /// ToDictionary throws during type initialisation if two names differ only by case.
    /// </summary>
    static readonly IReadOnlyDictionary<string, PropertyInfo> SettingProperties = new Configuration().Names.ToDictionary(name => name, name => typeof(Configuration).GetProperty(name, BindingFlags.Public | BindingFlags.Instance)!, StringComparer.OrdinalIgnoreCase);

    static readonly ILogger Log = Serilog.Log.ForContext<SettingsController>();

    /// <summary>
    /// Each Lazy is resolved on its first Value access, so a request only constructs the
    /// dependencies its action actually uses.
    /// </summary>
    readonly Lazy<SystemSettings> _settings;
    readonly Lazy<TelemetryController> _telemetryController;
    readonly Lazy<SeqOidcAuthenticationScheme> _openIdConnectScheme;
    readonly Lazy<SessionList> _sessionList;
    readonly Lazy<IPortableEncryption> _encryption;
    readonly Lazy<UserChangeListener> _userChangeListener;
    readonly Lazy<Seq.Features.Users.OpenIdConnect.OpenIdConnectIdentityMap> _identityMap;
    readonly Lazy<HostingConfiguration> _hostingConfiguration;
    readonly Lazy<LicenseStatusTracker> _licenseStatusTracker;
    readonly Lazy<IAuditLog> _auditLog;

    public SettingsController(
        Lazy<SystemSettings> settings,
        Lazy<TelemetryController> telemetryController,
        Lazy<SeqOidcAuthenticationScheme> openIdConnectScheme,
        Lazy<SessionList> sessionList,
        Lazy<IPortableEncryption> encryption,
        Lazy<UserChangeListener> userChangeListener,
        Lazy<Seq.Features.Users.OpenIdConnect.OpenIdConnectIdentityMap> identityMap,
        Lazy<HostingConfiguration> hostingConfiguration,
        Lazy<LicenseStatusTracker> licenseStatusTracker,
        Lazy<IAuditLog> auditLog)
        : base("settings")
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

    [HttpGet]
    [Route("resources")]
    [Demand(Permission.Public)]
    public IActionResult GetResources() => GetResourceDescription();

    [HttpGet]
    [Route("internalerrorreporting")]
    [Demand(Permission.System)]
    public IActionResult GetInternalErrorReporting()
    {
        // The three telemetry flags come back through out parameters and are copied straight into
        // the response part.
        _telemetryController.Value.GetTelemetryStatus(out var enabled, out var emailAddress, out var usageEnabled);

        return Json(new InternalErrorReportingSettingsPart {
            InternalErrorReportingEnabled = enabled,
            ReplyEmail = emailAddress,
            UsageTelemetryEnabled = usageEnabled
        });
    }

    [HttpPut]
    [Route("internalerrorreporting")]
    [Demand(Permission.System)]
    public async Task<IActionResult> UpdateInternalErrorReporting()
    {
        var settings = await ReadBodyAsync<InternalErrorReportingSettingsPart>();

        var enable = settings.InternalErrorReportingEnabled;
        var enableUsage = settings.UsageTelemetryEnabled;
        // The reply email passes through Normalize before it is applied or written to the audit
        // entry.
        var replyEmail = Normalize(settings.ReplyEmail);

        // All three telemetry settings are checked together and the first read-only one in array
        // order is reported, so the update is all-or-nothing: nothing is changed when any of them
        // is overridden.
        var readOnlyName = new[] {
            nameof(Configuration.IsErrorTelemetryEnabled),
            nameof(Configuration.IsUsageTelemetryEnabled),
            nameof(Configuration.TelemetryReplyEmail)}
            .FirstOrDefault(name => _settings.Value.IsReadOnly(name));
        if (readOnlyName != null)
            return BadRequest(ReadOnlySettingMessage(readOnlyName));

        // The audit operation begins before the change so that a failure inside ConfigureTelemetry
        // is recorded against it; Complete is reached only after success.
        using var op = AuditOperation.Begin(_auditLog.Value, CurrentPrincipal, "Setting", "TelemetryUpdate", "Updating telemetry settings {@EnabledTelemetry} reply email {ReplyEmail}", new { IsUsageTelemetryEnabled = enableUsage, IsErrorTelemetryEnabled = enable }, replyEmail);

        try
        {
            _telemetryController.Value.ConfigureTelemetry(
                replyEmail,
                enable,
                enableUsage);
        }
        catch (Exception ex)
        {
            op.Fail(ex, "Could not update telemetry settings");
            // Rethrowing keeps the original exception for the caller after the audit entry has
            // been marked failed.
            throw;
        }

        op.Complete("Telemetry settings updated");

        Log.Information("Telemetry settings updated");

        return Ok();
    }

    /// <summary>
    /// These fixed routes wrap GetSingle and Update with their own Demand permissions, which are
    /// often lower than the System permission on the "{id}" catch-all, so each one exposes exactly
    /// one setting to a wider audience.
    /// </summary>
    [HttpGet]
    [Route("setting-isusagetelemetryenabled")]
    [Demand(Permission.Read)]
    public IActionResult GetUsageTelemetryEnabled() => GetSingle("setting-isusagetelemetryenabled");

    [HttpGet]
    [Route("setting-isactivedirectoryauthentication")]
    [Demand(Permission.Public)]
    public IActionResult GetIsActiveDirectoryAuthentication()
    {
        // Clients on API version 8 or later get 404 here; older ones receive the value GetSingle
        // derives from AuthenticationProvider.
        if (AcceptedApiVersion < 8) return GetSingle("setting-isactivedirectoryauthentication");
        return NotFound();
    }

    [HttpGet]
    [Route("setting-authenticationprovider")]
    [Demand(Permission.Public)]
    public IActionResult GetAuthenticationProvider() => GetSingle("setting-authenticationprovider");

    [HttpGet]
    [Route("setting-isauthenticationenabled")]
    [Demand(Permission.Public)]
    public IActionResult GetIsAuthenticationEnabled() => GetSingle("setting-isauthenticationenabled");

    [HttpGet]
    [Route("setting-instancetitle")]
    [Demand(Permission.Public)]
    public IActionResult GetInstanceTitle() => GetSingle("setting-instancetitle");

    [HttpGet]
    [Route("setting-requireapikeyforwritingevents")]
    [Demand(Permission.Project)]
    public IActionResult GetRequireApiKeyForWritingEvents() => GetSingle("setting-requireapikeyforwritingevents");

    [HttpGet]
    [Route("setting-servicenameexpression")]
    [Demand(Permission.Read)]
    public IActionResult GetServiceNameExpression() => GetSingle("setting-servicenameexpression");

    [HttpGet]
    [Route("setting-newusershowsignalids")]
    [Demand(Permission.Organization)]
    public IActionResult GetNewUsersShowSignalsIds() => GetSingle("setting-newusershowsignalids");

    [HttpGet]
    [Route("setting-newusershowqueryids")]
    [Demand(Permission.Organization)]
    public IActionResult GetNewUsersShowQueryIds() => GetSingle("setting-newusershowqueryids");

    [HttpGet]
    [Route("setting-newusershowdashboardids")]
    [Demand(Permission.Organization)]
    public IActionResult GetNewUsersShowDashboardIds() => GetSingle("setting-newusershowdashboardids");

    [HttpGet]
    [Route("setting-newusershowviewids")]
    [Demand(Permission.Organization)]
    public IActionResult GetNewUsersShowViewIds() => GetSingle("setting-newusershowviewids");

    [HttpGet]
    [Route("setting-searchdurationseconds")]
    [Demand(Permission.Read)]
    public IActionResult GetSearchDurationSeconds() => GetSingle("setting-searchdurationseconds");

    [HttpGet]
    [Route("setting-rawpayloadmaximumcontentlength")]
    [Demand(Permission.System)]
    public IActionResult GetRawPayloadMaximumContentLength() => GetSingle("setting-rawpayloadmaximumcontentlength");

    [HttpGet]
    [Route("setting-raweventmaximumcontentlength")]
    [Demand(Permission.System)]
    public IActionResult GetRawEventMaximumContentLength() => GetSingle("setting-raweventmaximumcontentlength");

    [HttpGet]
    [Route("setting-checkforupdates")]
    [Demand(Permission.System)]
    public IActionResult GetCheckForUpdates() => GetSingle("setting-checkforupdates");

    [HttpGet]
    [Route("setting-minimumfreestoragespace")]
    [Demand(Permission.System)]
    public IActionResult GetMinimumFreeStorageSpace() => GetSingle("setting-minimumfreestoragespace");

    [HttpGet]
    [Route("setting-themestyles")]
    [Demand(Permission.System)]
    public IActionResult GetThemeStyles() => GetSingle("setting-themestyles");

    [HttpGet]
    [Route("setting-usegravatar")]
    [Demand(Permission.Read)]
    public IActionResult GetUseGravatar() => GetSingle("setting-usegravatar");

    [HttpPut]
    [Route("setting-searchdurationseconds")]
    [Demand(Permission.System)]
    public Task<IActionResult> UpdateSearchDurationSeconds() => Update("setting-searchdurationseconds");

    /// <summary>
    /// Update checks that the body's Name maps back to this route's id, so this Project-level route
    /// cannot be used to write any setting other than this one.
    /// </summary>
    [HttpPut]
    [Route("setting-requireapikeyforwritingevents")]
    [Demand(Permission.Project)]
    public Task<IActionResult> UpdateRequireApiKeyForWritingEvents() => Update("setting-requireapikeyforwritingevents");

    [HttpPut]
    [Route("setting-servicenameexpression")]
    [Demand(Permission.Project)]
    public Task<IActionResult> ServiceNameExpression() => Update("setting-servicenameexpression");

    [HttpPut]
    [Route("setting-newusershowsignalids")]
    [Demand(Permission.Organization)]
    public Task<IActionResult> UpdateNewUsersShowSignalsIds() => Update("setting-newusershowsignalids");

    [HttpPut]
    [Route("setting-newusershowqueryids")]
    [Demand(Permission.Organization)]
    public Task<IActionResult> UpdateNewUsersShowQueryIds() => Update("setting-newusershowqueryids");

    [HttpPut]
    [Route("setting-newusershowdashboardids")]
    [Demand(Permission.Organization)]
    public Task<IActionResult> UpdateNewUsersShowDashboardIds() => Update("setting-newusershowdashboardids");

    [HttpPut]
    [Route("setting-newusershowviewids")]
    [Demand(Permission.Organization)]
    public Task<IActionResult> UpdateNewUsersShowViewIds() => Update("setting-newusershowviewids");

    [HttpPut]
    [Route("setting-rawpayloadmaximumcontentlength")]
    [Demand(Permission.System)]
    public Task<IActionResult> UpdateRawPayloadMaximumContentLength() => Update("setting-rawpayloadmaximumcontentlength");

    [HttpPut]
    [Route("setting-raweventmaximumcontentlength")]
    [Demand(Permission.System)]
    public Task<IActionResult> UpdateRawEventMaximumContentLength() => Update("setting-raweventmaximumcontentlength");

    [HttpPut]
    [Route("setting-checkforupdates")]
    [Demand(Permission.System)]
    public Task<IActionResult> UpdateCheckForUpdates() => Update("setting-checkforupdates");

    [HttpPut]
    [Route("setting-minimumfreestoragespace")]
    [Demand(Permission.System)]
    public Task<IActionResult> UpdateMinimumFreeStorageSpace() => Update("setting-minimumfreestoragespace");

    [HttpPut]
    [Route("setting-themestyles")]
    [Demand(Permission.System)]
    public Task<IActionResult> UpdateThemeStyles() => Update("setting-themestyles");

    [HttpPut]
    [Route("setting-usegravatar")]
    [Demand(Permission.System)]
    public Task<IActionResult> UpdateUseGravatar() => Update("setting-usegravatar");

    /// <summary>
    /// Also serves as the body of every fixed GET route above, so changes here affect all of them.
    /// </summary>
    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.System)]
    public IActionResult GetSingle(string id)
    {
        // For example "setting-instancetitle" becomes "instancetitle", which the case-insensitive
        // table matches to InstanceTitle.
        var name = ToSettingName(id);

        var retrieveFileValue = true;
        object? value = null;
        var readOnly = false;

        // Clients below version 8 may ask for legacy names; their values are computed from current
        // settings, and retrieveFileValue is cleared so the property lookup below is skipped.
        if (AcceptedApiVersion < 8)
        {
            // Backwards compatibility for mapping AD-only directly to authentication provider.

            if ("IsActiveDirectoryAuthentication".Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                // True only when the provider is exactly "Active Directory"; the read-only flag
                // follows AuthenticationProvider because that is the property really being
                // reported.
                value = _settings.Value.Current.AuthenticationProvider == "Active Directory";
                readOnly = _settings.Value.IsReadOnly(nameof(Configuration.AuthenticationProvider));
                retrieveFileValue = false;
            }
            else if ("AutomaticallyGrantUserAccessToADAccounts".Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                // Redirect to correct option.
                value = _settings.Value.Current.AutomaticallyProvisionAuthenticatedUsers;
                readOnly = _settings.Value.IsReadOnly(nameof(Configuration.AutomaticallyProvisionAuthenticatedUsers));
                retrieveFileValue = false;
            }
        }

        // For example a version 9 client asking for "azureadsomething" is served
        // "EntraIdsomething", which the case-insensitive lookup then resolves; the returned Name
        // reflects the rewritten value.
        if (AcceptedApiVersion < 10 && name.StartsWith("AzureAD", StringComparison.OrdinalIgnoreCase))
        {
            // Backwards compatibility for mapping AzureAD -> EntraId.
            name = name.Replace("AzureAD", "EntraId", StringComparison.OrdinalIgnoreCase);
        }

        if (retrieveFileValue)
        {
            // An unknown name yields 404 rather than 400, because it came from the URL.
            if (!TryGetSetting(name, out var setting))
                return NotFound();

            value = setting.GetValue(_settings.Value.Current);
            readOnly = _settings.Value.IsReadOnly(setting.Name);
        }

        // HasValue is captured before an encrypted value is blanked, so a client learns that a
        // secret is set without ever receiving its ciphertext.
        bool hasValue = value != null;
        if (value is SaltedCiphertext)
            value = null;

        // Id echoes the requested id unchanged, while Name carries the possibly rewritten name.
        var entity = new SettingEntity
        {
            Id = id,
            Name = name,
            Value = value,
            HasValue = hasValue,
            IsReadOnly = readOnly,
            Links = new LinkCollection
            {
                { "Self", Qualify("/" + id) },
                { "Group", Qualify("/resources") },
            }
        };

        return Json(entity);
    }

    [HttpPut]
    [Route("{id}")]
    [Demand(Permission.System)]
    public async Task<IActionResult> Update(string id)
    {
        // The route id, not any id in the body, identifies the setting being changed.
        var setting = await ReadBodyAsync<SettingEntity>();

        setting.Id = null;

        // The body's Name must map back to the route id: PUT setting-instancetitle with Name
        // "InstanceTitle" gives "setting-instancetitle" and passes, while any other name is
        // audited as API misuse and rejected, which stops a lower-permission fixed route from
        // writing a different setting.
        if (id != ToSettingId(setting.Name))
        {
            AuditOperation.Record(_auditLog.Value, CurrentPrincipal, "Integrity", "ApiMisuse", "Attempt to modify system setting {SettingName} using access through setting id {SettingId}", setting.Name, id);
            throw new BadRequestException("Invalid setting name.");
        }

        // Migration runs on a copy so the original name and value reach ApplyInternalAsync
        // untouched, where they are migrated again; the copy is used only to find the property for
        // the 404 check and the license check.
        var migrated = new SettingEntity { Name = setting.Name, Value = setting.Value };
        MigrateSettingEntity(migrated);

        if (!TryGetSetting(migrated.Name, out var prop))
            return NotFound();

        // The following will throw an exception on invalid values

        var changed = await ApplyInternalAsync(new SettingsValuesPart
        {
            Settings = { [setting.Name] = setting.Value }
        });

        // As in Apply, the current user is unlinked only when identity settings change.
        if (changed.Overlaps(Configuration.AuthenticationProviderSettingNames))
            await ReloadAuthenticationSettingsCoreAsync(changed.Overlaps(Configuration.AuthenticationIdentitySettingNames));

        // Unlike Apply, this refreshes license status whenever the targeted property is a
        // license-status setting, even if its value did not change.
        if (Configuration.LicenseStatusSettingNames.Contains(prop.Name))
            _licenseStatusTracker.Value.Refresh();

        // The response is re-read through GetSingle so the client sees the stored value with
        // read-side compatibility rewrites applied and any ciphertext hidden.
        return GetSingle(id);
    }

    [HttpPost]
    [Route("apply")]
    [Demand(Permission.System)]
    public async Task<IActionResult> Apply()
    {
        var setting = await ReadBodyAsync<SettingsValuesPart>();

        // Apply returns only a status; clients wanting the new values must read them separately.
        var changed = await ApplyInternalAsync(setting);

        // Because responses are buffered and ASP.NET Core doesn't allow cookies to be sent
        // after the body has been streamed, the auth have to be reloaded within the request.
        if (changed.Overlaps(Configuration.AuthenticationProviderSettingNames))
            await ReloadAuthenticationSettingsCoreAsync(changed.Overlaps(Configuration.AuthenticationIdentitySettingNames));

        if (changed.Overlaps(Configuration.LicenseStatusSettingNames))
            _licenseStatusTracker.Value.Refresh();

        return Ok();
    }

    async Task<IReadOnlySet<string>> ApplyInternalAsync(SettingsValuesPart values)
    {
        // Credentials are rejected outright rather than ignored, so a caller cannot mistake them
        // for having been applied.
        if (values.Username != null || values.Password != null)
            throw new BadRequestException("A username and password can't be supplied when applying settings.");

        var settings = new List<SettingEntity>();
        var properties = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);

        // This first pass only validates: unknown name, missing setter, configuration override and
        // duplicates each raise 400 before any conversion or write, so one bad entry rejects the
        // whole request.
        foreach (var (name, value) in values.Settings ?? new())
        {
            var setting = new SettingEntity
            {
                Name = name,
                Value = value
            };

            MigrateSettingEntity(setting);

            if (!TryGetSetting(setting.Name, out var prop))
                throw new BadRequestException("The setting `" + setting.Name + "` is not recognized.");

            if (!prop.CanWrite)
                throw new BadRequestException("The setting `" + prop.Name + "` is read-only.");

            if (_settings.Value.IsReadOnly(prop.Name))
                throw new BadRequestException(ReadOnlySettingMessage(prop.Name));

            // Duplicates are detected after migration and by property name, so "InstanceTitle" and
            // "instancetitle" in one request both resolve to the same property and are rejected.
            if (!properties.TryAdd(prop.Name, prop))
                throw new BadRequestException("The setting `" + prop.Name + "` is specified more than once.");

            settings.Add(setting);
        }

        var updates = new List<(PropertyInfo, object?)>();

        foreach (var setting in settings)
        {
            // setting.Name holds the migrated name, which may differ in case from prop.Name; the
            // case-insensitive dictionary still finds the entry.
            var prop = properties[setting.Name];
            // Every value is converted before the store update begins, so a failing conversion
            // leaves no setting half-applied.
            updates.Add((prop, await ConvertToSettingTypeAsync(prop, setting.Value)));
        }

        var auditOperations = new List<AuditOperation>();
        var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // All values are written inside one Update callback, so they are applied together as a
            // single settings change.
            _settings.Value.Update(s =>
            {
                foreach (var (prop, propValue) in updates)
                {
                    var currentValue = prop.GetValue(s);
                    // Only values that differ from the current ones are recorded as changed and
                    // audited, but SetValue runs for every entry, so re-sending an unchanged value
                    // is harmless and returns an empty change set.
                    if (!Equals(currentValue, propValue))
                    {
                        changed.Add(prop.Name);
                        auditOperations.Add(AuditOperation.Begin(_auditLog.Value, CurrentPrincipal, "Setting", "Update", "Updating system setting {SettingName} from {OldValue} to {NewValue}", prop.Name, currentValue, propValue));
                    }

                    prop.SetValue(s, propValue);
                }
            });
        }
        catch (Exception ex)
        {
            // Audit operations begun inside the callback are failed together when Update throws,
            // and completed only after it returns.
            foreach (var op in auditOperations)
                op.Fail(ex, "Could not update system setting");
            throw;
        }

        foreach (var op in auditOperations)
            op.Complete("System setting updated");

        // The log lists every requested name, including those whose values were unchanged, next to
        // the names that actually changed.
        Log.Information("Updated system settings {SettingNames}; changed {ChangedSettingNames}", properties.Keys, changed);

        // Callers compare this set against the Configuration name groups to decide which follow-up
        // reloads to run.
        return changed;
    }

    async Task ReloadAuthenticationSettingsCoreAsync(bool unlinkCurrentUser)
    {
        // The OIDC scheme picks up the new settings first, before the current user is unlinked or
        // sessions are cleared.
        await _openIdConnectScheme.Value.ApplySettings();

        // Users are linked to identity-provider accounts by a unique ID, so to prevent
        // unintended security issues, we'll unlink the current user after changing the provider.
        if (unlinkCurrentUser &&
            CurrentPrincipal is User user)
        {
            // Clearing both fields removes the link to the old provider account; the change is
            // stored and the listener notified so cached user state is refreshed.
            user.AuthProvider = null;
            user.AuthProviderUniqueId = null;

            try
            {
                DocumentSession.Store(user);
                _userChangeListener.Value.OnUpdated(user);
                Log.Information("Reloaded authentication; unlinked current user {Username} from their authentication provider", user.Username);
            }
            catch (DocumentConflictException ex)
            {
                // A concurrent change to the user is logged and swallowed, so the settings change
                // stands even when the unlink fails.
                Log.Warning(ex, "Reloaded authentication; could not unlink current user {Username} from their authentication provider, because the user was changed concurrently", user.Username);
            }
        }

        // This tests the provider now in effect, so it runs whenever authentication is reloaded
        // while an OIDC provider is active, not only on the switch itself.
        if (Seq.Features.Users.OpenIdConnect.OpenIdConnectAuthenticator.IsOpenIdConnectProvider(_settings.Value.Current.AuthenticationProvider))
        {
            // If authentication has switched to OIDC, we need to reset the session
            // list and map state, to avoid leaking the existence of accounts in the previous scheme.
            _sessionList.Value.Clear();
            // Together with clearing the session list, this drops state gathered under the
            // previous scheme.
            _identityMap.Value.Invalidate();
            // Also we must be sure that the user is immediately signed out.
            Response.Cookies.Delete(SeqOidcAuthenticationScheme.AuthCookieName(_hostingConfiguration.Value.InstanceName));
        }
    }

    /// <summary>
    /// Rewrites a legacy name and value in place according to AcceptedApiVersion, and both blocks
    /// can apply to one setting for a client below version 8: IsActiveDirectoryAuthentication set
    /// to true becomes AuthenticationProvider "Active Directory", which the version 10 block then
    /// leaves alone because it only maps "Azure Active Directory".
    /// </summary>
    void MigrateSettingEntity(SettingEntity setting)
    {
        if (AcceptedApiVersion < 8)
        {
            if ("IsActiveDirectoryAuthentication".Equals(setting.Name, StringComparison.OrdinalIgnoreCase))
            {
                setting.Name = "AuthenticationProvider";
                // Only a boxed bool true matches; any other value, including false, clears the
                // provider to null.
                setting.Value = true.Equals(setting.Value) ? "Active Directory" : null;
            }
            else if ("AutomaticallyGrantUserAccessToADAccounts".Equals(setting.Name, StringComparison.OrdinalIgnoreCase))
            {
                // Only the name changes here; the value passes through unchanged.
                setting.Name = "AutomaticallyProvisionAuthenticatedUsers";
            }
        }
        if (AcceptedApiVersion < 10)
        {
            if (setting.Name.Equals("AuthenticationProvider", StringComparison.OrdinalIgnoreCase) &&
                setting.Value is string apiProvider &&
                apiProvider == "Azure Active Directory")
            {
                setting.Value = "Microsoft Entra ID";
            }
            // Backwards compatibility for mapping AzureAD -> EntraId.
            if (setting.Name.StartsWith("AzureAD", StringComparison.OrdinalIgnoreCase))
            {
                setting.Name = setting.Name.Replace("AzureAD", "EntraId");
            }
        }
    }

    /// <summary>
    /// Replaces the base group's Items link with one link per setting, each named through
    /// ToLinkName and pointing at its "setting-" id, then adds the telemetry, apply and auth-test
    /// links.
    /// </summary>
    protected override ResourceGroup DescribeResourceGroup()
    {
        var groupInfo = base.DescribeResourceGroup();

        groupInfo.Links.Remove("Items");

        foreach (var setting in _settings.Value.Current.Names)
        {
            groupInfo.Links.Add(ToLinkName(setting), Qualify("/" + ToSettingId(setting)));
        }

        groupInfo.Links.Add("InternalErrorReporting", Qualify("/internalerrorreporting"));
        groupInfo.Links.Add("Apply", Qualify("/apply"));
        groupInfo.Links.Add("AuthTest", Qualify("/authtest"));
        return groupInfo;
    }

    /// <summary>
    /// Throws on a null name instead of returning false; a successful lookup yields the property
    /// whose Name is the canonical setting name.
    /// </summary>
    internal static bool TryGetSetting(string apiName, [NotNullWhen(true)] out PropertyInfo setting)
    {
        if (apiName == null) throw new ArgumentNullException(nameof(apiName));

        return SettingProperties.TryGetValue(apiName, out setting);
    }

    /// <summary>
    /// Maps API names to canonical property names without any version migration; for example
    /// {"instancetitle": x} becomes {"InstanceTitle": x}, and an unknown name or two names that
    /// resolve to the same property raise 400.
    /// </summary>
    internal static Dictionary<string, object?> ToSettingNames(IEnumerable<KeyValuePair<string, object?>> apiSettings)
    {
        var settings = new Dictionary<string, object?>(StringComparer.Ordinal);

        foreach (var (name, value) in apiSettings ?? Enumerable.Empty<KeyValuePair<string, object?>>())
        {
            if (!TryGetSetting(name, out var prop))
                throw new BadRequestException("The setting `" + name + "` is not recognized.");

            if (!settings.TryAdd(prop.Name, value))
                throw new BadRequestException("The setting `" + prop.Name + "` is specified more than once.");
        }

        return settings;
    }

    static string ReadOnlySettingMessage(string name)
    {
        return "The setting `" + name + "` is overridden in the server configuration, and is read-only.";
    }

    /// <summary>
    /// For clients below version 15, link names beginning "EntraId" are spelled "EntraID" with the
    /// rest of the name kept, so older clients find the links they expect.
    /// </summary>
    string ToLinkName(string settingName)
    {
        if (AcceptedApiVersion < 15 &&
            settingName.StartsWith("EntraId", StringComparison.Ordinal))
        {
            return "EntraID" + settingName["EntraId".Length..];
        }

        return settingName;
    }

    /// <summary>
    /// For example "InstanceTitle" becomes "setting-instancetitle"; the lowercasing loses case,
    /// which is why every lookup by name is case-insensitive.
    /// </summary>
    static string ToSettingId(string name) => "setting-" + name.ToLowerInvariant();

    /// <summary>
    /// Reverses ToSettingId by stripping the prefix, leaving a lowercased name for the
    /// case-insensitive lookup.
    /// </summary>
    static string ToSettingName(string id) => id.Replace("setting-", "");
}
