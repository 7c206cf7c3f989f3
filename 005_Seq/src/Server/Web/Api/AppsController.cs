/*
 * Serves installed app packages (HostedApp documents) over HTTP under api/apps, mapping each
 * stored document to an AppEntity and adding package install, update, icon and uninstall actions
 * to the generic entity endpoints of the base controller. Install and update first check the
 * host's effective install policy, then wrap the installer call in an audit operation that is
 * abandoned for user-facing errors and failed or logged for anything else. Removing an app deletes
 * the entity before unloading and clearing storage for each app instance whose AppId matches,
 * while updating an app reloads those same instances. Services are held as Lazy values, so each is
 * resolved only when an action uses it.
 */
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Apps;
using Seq.Config;
using Seq.Data.Apps;
using Seq.Data.Security;
using Seq.Engine;
using Seq.Metastore;
using Seq.Server.Features.Apps.Runner;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Installation;
using Seq.Server.Features.Installation.Definitions;
using System.Net;
using Seq.Server.Features.Apps.Storage;
using Seq.Server.Web.Security;

namespace Seq.Server.Web.Api;

[Route("api/apps")]
sealed class AppsController : EntityResourceController<AppEntity, HostedApp>
{
    readonly Lazy<IAppRunner> _appRunner;
    readonly Lazy<IAppPackageInstaller> _installer;
    readonly Lazy<IAppData> _appData;
    readonly Lazy<AppPackageStore> _appPackageStore;
    /// <summary>
    /// Consulted on every install and update request to decide whether package installation is
    /// permitted at all.
    /// </summary>
    readonly SeqAppHostConfig _appHostConfig;

    public AppsController(Lazy<IAppRunner> appRunner, Lazy<IAppPackageInstaller> installer, Lazy<IAppData> appData, Lazy<AppPackageStore> appPackageStore, SeqAppHostConfig appHostConfig)
    {
        _appRunner = appRunner;
        _installer = installer;
        _appData = appData;
        _appPackageStore = appPackageStore;
        _appHostConfig = appHostConfig;
    }

    [HttpGet]
    [Route("")]
    [Demand(Permission.System)]
    public IActionResult GetMany()
    {
        return GetManyEntities();
    }

    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.System)]
    public IActionResult GetSingle(string id)
    {
        return GetSingleEntity(id);
    }

    [HttpGet]
    [Route("template")]
    [Demand(Permission.System)]
    public IActionResult GetTemplate()
    {
        return GetTemplateEntity();
    }

    [HttpGet]
    [Route("resources")]
    [Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    [HttpPost]
    [Route("install")]
    [Demand(Permission.System)]
    public async Task<IActionResult> InstallPackage()
    {
        AppPackageIdentityPart app;

        // The query-string form takes priority: when feedId is present, all three values come from
        // the query and the body is never read; otherwise the whole identity comes from the
        // request body.
        if ((string?)Request.Query["feedId"] is not null)
        {
            app = new()
            {
                NuGetFeedId = (string?)Request.Query["feedId"],
                PackageId = (string?)Request.Query["packageId"],
                Version = (string?)Request.Query["version"],
            };
        }
        else
        {
            app = ReadBody<AppPackageIdentityPart>();
        }

        // Only the feed and package ids are required here; the version may be empty.
        if (string.IsNullOrEmpty(app.NuGetFeedId))
            return BadRequest("A feed id is required.");
        if (string.IsNullOrEmpty(app.PackageId))
            return BadRequest("A package id is required.");

        // Any policy other than AllowAll rejects the request with 403, but only after argument
        // validation, so a request missing an id still gets 400.
        if (_appHostConfig.GetEffectiveInstallPolicy() != AppPackageInstallPolicy.AllowAll)
            throw new BadRequestException("App package installation is disabled on this system.", HttpStatusCode.Forbidden);

        // The audit operation is opened before the installer runs, so every outcome below ends it
        // with Abandon, Fail or Complete.
        var op = AuditOperation.Begin(AuditLog, CurrentPrincipal, "App", "Install", "Installing app package {PackageId} {PackageVersion} from feed {FeedId}", app.PackageId, app.Version, app.NuGetFeedId);

        HostedApp document;
        try
        {
            // An empty version is turned into null, so an empty and an absent version reach the
            // installer the same way.
            document = await _installer.Value.InstallPackageAsync(app.NuGetFeedId, app.PackageId, string.IsNullOrEmpty(app.Version) ? null : app.Version);
        }
        catch (Exception e) when (e is SeqUserException or BadRequestException or NotFoundException)
        {
            // Errors already meant for the user mark the operation abandoned rather than failed,
            // and are rethrown unchanged.
            op.Abandon(e, "The package could not be installed");
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is recorded as a failure, logged, and rethrown as a
            // SeqUserException carrying its message.
            op.Fail(ex, "Package installation failed");
            Log.Error(ex, "Unable to install package {PackageId} v{PackageVersion} from {FeedId}", app.PackageId, app.Version, app.NuGetFeedId);
            
            var message = ex.Message;
            // Inserts the space missing after "from" in this one message prefix, so "from'x'"
            // becomes "from 'x'".
            if (message.StartsWith("An error occurred while loading packages from'", StringComparison.Ordinal))
                message = message.Replace("An error occurred while loading packages from'", "An error occurred while loading packages from '");
            
            throw new SeqUserException(message);
        }

        // The installed version is taken from the returned document because the request may not
        // have named one.
        op.Complete("Package installed at version {Version} and assigned id {AppId}", document.Package!.Version, document.Id);

        return Json(ToEntity(document));
    }

    [HttpPost]
    [Route("{id}/update")]
    [Demand(Permission.System)]
    public async Task<IActionResult> UpdatePackage(string id, [FromQuery] bool force)
    {
        string? appVersion;

        // Version precedence: the query value, then the body when the request declares a non-zero
        // length, else null; an unknown ContentLength counts as zero, so no body is read.
        if ((string?)Request.Query["version"] is not null)
            appVersion = (string?)Request.Query["version"];
        else if (Request.ContentLength.GetValueOrDefault() != 0)
            appVersion = ReadBody<AppPackageIdentityPart>().Version;
        else
            appVersion = null;

        if (string.IsNullOrEmpty(id))
            return BadRequest("An app id is required.");

        if (_appHostConfig.GetEffectiveInstallPolicy() != AppPackageInstallPolicy.AllowAll)
            throw new BadRequestException("App package installation is disabled on this system.", HttpStatusCode.Forbidden);

        var op = AuditOperation.Begin(AuditLog, CurrentPrincipal, "App", "UpdatePackage", "Updating app package with id {AppId} to version {Version} (forced: {IsForced})", id, appVersion, force);

        HostedApp document;
        try
        {
            // The force flag comes only from the query string and is passed through unchanged.
            document = await _installer.Value.UpdatePackageAsync(id, string.IsNullOrEmpty(appVersion) ? null : appVersion, force: force);
        }
        catch (Exception e) when (e is SeqUserException or BadRequestException or NotFoundException)
        {
            op.Abandon(e, "The package could not be updated");
            throw;
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are logged and rethrown as a SeqUserException with the
            // original message.
            Log.Error(ex, "Unable to update package for {AppId} to {PackageVersion} (forced: {IsForced})", id, appVersion, force);
            throw new SeqUserException(ex.Message);
        }

        op.Complete("Package updated to version {Version}", document.Package!.Version);

        return Json(ToEntity(document));
    }

    [HttpGet]
    [Route("{id}/icon")]
    [Demand(Permission.System)]
    public async Task<IActionResult> GetIcon(string id)
    {
        // Returns NotFound both for an unknown app and for a package with no embedded icon; apps
        // with only an IconUrl get a direct link to it from ToEntity instead.
        if (!LoadSingle(id, out var document) || document.Package?.Icon is null)
            return NotFound();

        // The embedded icon is read from the package in the feed recorded at install time, so that
        // feed document must still exist.
        if (!DocumentSession.TryLoad<Seq.Data.Feeds.NuGetFeed>(document.Package.NuGetFeedId, out var feed))
            return NotFound();

        var (icon, contentType) = await _appPackageStore.Value.TryGetEmbeddedIcon(feed, document.Package);
        if (icon is null)
            return NotFound();

        return new FileStreamResult(icon, contentType);
    }

    protected override ResourceGroup DescribeResourceGroup()
    {
        var result = base.DescribeResourceGroup();
        // Advertises install as a URI template whose optional query parameters match those read by
        // InstallPackage.
        result.Links["InstallPackage"] = Qualify("/install{?feedId,packageId,version}");
        return result;
    }

    protected override AppEntity ToEntity(HostedApp document)
    {
        var entity = base.ToEntity(document);
        entity.AllowReprocessing = document.AllowReprocessing;
        entity.Name = document.Name;
        entity.Description = document.Description;
        entity.IsInput = AppCapabilities.IsInput(document.Capabilities);
        entity.AvailableSettings = document.AvailableSettings.Select(MapToAppSettingPart).ToList();
        // Points at the appinstances template with this app's id filled in, for creating an
        // instance of the app.
        entity.Links.Add("InstanceTemplate", QualifyIn("appinstances", "/template{?appId}", new { appId = document.Id }));

        // Apps without a package get no Icon, Package or UpdatePackage information.
        if (document.Package is null)
            return entity;

        // An embedded icon is preferred and served through GetIcon; an IconUrl is linked only when
        // no embedded icon exists, and with neither there is no Icon link.
        if (document.Package.Icon is not null)
            entity.Links.Add("Icon", Qualify("/{appId}/icon", new { appId = document.Id }));
        else if (document.Package.IconUrl is not null)
            entity.Links.Add("Icon", new Link(document.Package.IconUrl.ToString()));
        entity.Package = new AppPackagePart
        {
            NuGetFeedId = document.Package.NuGetFeedId,
            PackageId = document.Package.PackageId,
            Version = document.Package.Version,
            Authors = document.Package.Authors,
            LicenseUrl = UrlToString(document.Package.LicenseUrl),
            UpdateAvailable = document.Package.UpdateAvailable
        };

        // The doubled braces yield literal braces, producing a template such as
        // "/{id}/update{?version,force}".
        entity.Links.Add("UpdatePackage", Qualify($"/{document.Id}/update{{?version,force}}"));

        return entity;
    }

    static string? UrlToString(Uri? urlOrNull)
    {
        return urlOrNull?.ToString();
    }

    [HttpDelete]
    [Route("{id}")]
    [Demand(Permission.System)]
    public IActionResult Remove(string id)
    {
        // The app is loaded first so its details and dependent instances can be written to the
        // audit record before anything is removed.
        if (!DocumentSession.TryLoad<HostedApp>(RequireId<HostedApp>(id), out var document))
            return NotFound();

        // The Where filter is deferred, so it runs each time dependentInstances is enumerated:
        // once for the audit record and again in the loop after removal.
        var dependentInstances = GetInstances(id);

        var op = AuditOperation.Begin(AuditLog, CurrentPrincipal, "App", "Uninstall", add =>
        {
            add("Entity", document, true);
            add("DependentAppInstanceIds", dependentInstances.Select(i => i.Id).ToArray(), false);
        }, "Uninstalling app package {Name}/{PackageId} {PackageVersion} with id {AppId}, and stopping dependent instances", document.Name, document.Package!.PackageId, document.Package.Version, document.Id);

        IActionResult result;

        try
        {
            result = RemoveEntity(id);
            // A status code of 300 or more from RemoveEntity means the removal was rejected; the
            // audit is abandoned and dependent instances are left running.
            if (result is StatusCodeResult { StatusCode: >= 300 })
            {
                op.Abandon("Rejected request to remove app package entity");
                return result;
            }
        }
        catch (Exception ex)
        {
            // If removal throws, the failure is audited and rethrown before any instance is
            // touched.
            op.Fail(ex, "Could not remove the app package entity");
            throw;
        }

        op.Complete("Removed app package entity; instances will now be stopped");

        // Each dependent instance is unloaded and then has its storage removed; a failure is only
        // logged, so the remaining instances are still processed and the removal result is still
        // returned.
        foreach (var appInstance in dependentInstances)
        {
            try
            {
                _appRunner.Value.Unload(appInstance.Id);
                _appData.Value.RemoveStorage(appInstance);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to remove storage for {AppInstanceId}", appInstance.Id);
            }
        }

        return result;
    }

    protected override void OnUpdated(HostedApp document)
    {
        // Every instance of the updated app is reloaded before the base handling runs.
        foreach (var appInstance in GetInstances(document.Id))
        {
            _appRunner.Value.Reload(appInstance.Id);
        }

        base.OnUpdated(document);
    }

    IEnumerable<AppInstance> GetInstances(string documentId)
    {
        // Loads every AppInstance document and keeps those whose AppId equals the given app id.
        return DocumentSession.LoadAll<AppInstance>().Where(inst => inst.AppId == documentId);
    }

    public static AppSettingPart MapToAppSettingPart(AppSetting appSetting)
    {
        // DisplayName falls back to Name, Type becomes the enum member's name, and AllowedValues
        // stays null when the setting defines none.
        var result = new AppSettingPart
        {
            Name = appSetting.Name,
            IsOptional = appSetting.IsOptional,
            DisplayName = appSetting.DisplayName ?? appSetting.Name,
            HelpText = appSetting.HelpText,
            Type = appSetting.Type.ToString(),
            AllowedValues = appSetting.AllowedValues?.Select(av => new AppSettingValuePart {Value = av.Value, Description = av.Description}).ToList(),
            Syntax = appSetting.Syntax
        };
        return result;
    }
}
