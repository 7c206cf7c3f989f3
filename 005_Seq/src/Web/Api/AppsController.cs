/*
 * Exposes HTTP endpoints under api/apps that list, install, update and remove hosted app packages
 * and serve their icons, on top of a shared entity-resource base that loads and serializes
 * documents. Install and update take the package identity from the query string or the JSON body,
 * check the effective install policy, and wrap the installer call in an audit operation. That
 * operation is abandoned on user-facing errors and marked failed on anything else. ToEntity turns
 * each stored app into an API entity with links to its icon, instance template and update action.
 * Removing or updating an app also unloads or reloads every app instance whose AppId matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Apps;
using Seq.Config;
using Seq.Data;
using Seq.Data.Apps;
using Seq.Data.Feeds;
using Seq.Data.Security;
using Seq.Engine;
using Seq.Features.Apps.Runner;
using Seq.Features.Apps.Storage;
using Seq.Features.Audit;
using Seq.Features.Installation;
using Seq.Features.Installation.Definitions;
using Seq.Metastore;
using Seq.Web.Api.Shared;
using Seq.Web.Security;

namespace Seq.Web.Api;

[Route("api/apps")]
sealed class AppsController : EntityResourceController<AppEntity, HostedApp>
{
    /// <summary>
    /// These services sit behind Lazy, so each one is resolved only when an action first reads its
    /// Value.
    /// </summary>
    readonly Lazy<IAppRunner> _appRunner;
    readonly Lazy<IAppPackageInstaller> _installer;
    readonly Lazy<IAppData> _appData;
    readonly Lazy<AppPackageStore> _appPackageStore;
    readonly SeqAppHostConfig _appHostConfig;

    public AppsController(
        Lazy<IAppRunner> appRunner,
        Lazy<IAppPackageInstaller> installer,
        Lazy<IAppData> appData,
        Lazy<AppPackageStore> appPackageStore,
        SeqAppHostConfig appHostConfig)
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
        // The query string takes precedence: a non-null feedId parameter selects query mode and
        // any body is ignored; otherwise the whole identity must come from the JSON body.
        if (Request.Query["feedId"].FirstOrDefault() != null)
        {
            app = new AppPackageIdentityPart
            {
                NuGetFeedId = Request.Query["feedId"],
                PackageId = Request.Query["packageId"],
                Version = Request.Query["version"]
            };
        }
        else
        {
            app = await ReadBodyAsync<AppPackageIdentityPart>();
        }

        // An empty feed id or package id returns 400, but a missing version is allowed and is
        // passed to the installer as null below.
        if (string.IsNullOrEmpty(app.NuGetFeedId))
            return BadRequest("A feed id is required.");

        if (string.IsNullOrEmpty(app.PackageId))
            return BadRequest("A package id is required.");

        // The policy check runs after validation, so a malformed request gets 400 before a
        // disallowed one gets 403. Every policy other than AllowAll is rejected with Forbidden.
        if (_appHostConfig.GetEffectiveInstallPolicy() != AppPackageInstallPolicy.AllowAll)
            throw new BadRequestException("App package installation is disabled on this system.", System.Net.HttpStatusCode.Forbidden);

        // The audit starts before the install, and each path below ends it with exactly one of
        // Abandon, Fail or Complete.
        var audit = AuditOperation.Begin(
            AuditLog,
            CurrentPrincipal,
            "App",
            "Install",
            "Installing app package {PackageId} {PackageVersion} from feed {FeedId}",
            app.PackageId,
            app.Version,
            app.NuGetFeedId);

        HostedApp document;
        try
        {
            document = await _installer.Value.InstallPackageAsync(
                app.NuGetFeedId,
                app.PackageId,
                string.IsNullOrEmpty(app.Version) ? null : app.Version);
        }
        catch (Exception ex) when (ex is SeqUserException or BadRequestException or NotFoundException)
        {
            // User, bad-request and not-found errors are treated as expected outcomes: the audit
            // is abandoned and the original exception is rethrown, so its status code is kept.
            audit.Abandon(ex, "The package could not be installed");
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is recorded as a failure, logged with the package details, and
            // rethrown as a SeqUserException carrying the message.
            audit.Fail(ex, "Package installation failed");
            Log.Error(ex, "Unable to install package {PackageId} v{PackageVersion} from {FeedId}", app.PackageId, app.Version, app.NuGetFeedId);

            var message = ex.Message;
            // A message with this prefix gets a space inserted before the quote, e.g. "…loading
            // packages from'x'" becomes "…loading packages from 'x'".
            if (message.StartsWith("An error occurred while loading packages from'", StringComparison.Ordinal))
                message = message.Replace("An error occurred while loading packages from'", "An error occurred while loading packages from '");

            throw new SeqUserException(message);
        }

        audit.Complete("Package installed at version {Version} and assigned id {AppId}", document.Package.Version, document.Id);

        var entity = ToEntity(document);

        return Json(entity);
    }

    [HttpPost]
    [Route("{id}/update")]
    [Demand(Permission.System)]
    public async Task<IActionResult> UpdatePackage(string id, [FromQuery] bool force)
    {
        string? appVersion;
        // The version comes from the query if present, otherwise from the body when Content-Length
        // is positive, and otherwise it is null. A body sent without a Content-Length header has a
        // null ContentLength, so it is treated as absent.
        if (Request.Query["version"].FirstOrDefault() != null)
        {
            appVersion = Request.Query["version"];
        }
        else if (Request.ContentLength > 0)
        {
            var updateRequest = await ReadBodyAsync<AppPackageIdentityPart>();
            appVersion = updateRequest.Version;
        }
        else
        {
            appVersion = null;
        }

        if (string.IsNullOrEmpty(id))
            return BadRequest("An app id is required.");

        if (_appHostConfig.GetEffectiveInstallPolicy() != AppPackageInstallPolicy.AllowAll)
            throw new BadRequestException("App package installation is disabled on this system.", System.Net.HttpStatusCode.Forbidden);

        var audit = AuditOperation.Begin(
            AuditLog,
            CurrentPrincipal,
            "App",
            nameof(UpdatePackage),
            "Updating app package with id {AppId} to version {Version} (forced: {IsForced})",
            id,
            appVersion,
            force);

        HostedApp document;
        try
        {
            // An empty version is normalized to null here, the same as in InstallPackage.
            document = await _installer.Value.UpdatePackageAsync(
                id,
                string.IsNullOrEmpty(appVersion) ? null : appVersion,
                force);
        }
        catch (Exception ex) when (ex is SeqUserException or BadRequestException or NotFoundException)
        {
            audit.Abandon(ex, "The package could not be updated");
            throw;
        }
        catch (Exception ex)
        {
            audit.Fail(ex, "Package update failed");
            Log.Error(ex, "Unable to update package for {AppId} to {PackageVersion} (forced: {IsForced})", id, appVersion, force);
            throw new SeqUserException(ex.Message);
        }

        audit.Complete("Package updated to version {Version}", document.Package.Version);

        var entity = ToEntity(document);

        return Json(entity);
    }

    [HttpGet]
    [Route("{id}/icon")]
    [Demand(Permission.System)]
    public async Task<IActionResult> GetIcon(string id)
    {
        // Returns 404 when the app is missing, has no embedded icon, or its feed document cannot
        // be loaded, because the icon is read out of the package through that feed.
        if (!LoadSingle(id, out var document) ||
            document.Package?.Icon == null ||
            !DocumentSession.TryLoad<NuGetFeed>(document.Package.NuGetFeedId, out var feed))
        {
            return NotFound();
        }

        // A null stream from the store also maps to 404; otherwise the stream is returned with the
        // content type the store reports.
        var (icon, contentType) = await _appPackageStore.Value.TryGetEmbeddedIcon(feed, document.Package);
        if (icon == null)
            return NotFound();

        return new FileStreamResult(icon, contentType);
    }

    protected override ResourceGroup DescribeResourceGroup()
    {
        var description = base.DescribeResourceGroup();
        // Adds the install link as a URI template naming the three query parameters that
        // InstallPackage reads.
        description.Links["InstallPackage"] = Qualify("/install{?feedId,packageId,version}");
        return description;
    }

    /// <summary>
    /// Copies the app's own fields onto the base entity and derives IsInput from the capability
    /// set. An app without a package gets only the instance-template link. An embedded icon, served
    /// through GetIcon, takes precedence over an external IconUrl.
    /// </summary>
    protected override AppEntity ToEntity(HostedApp document)
    {
        var entity = base.ToEntity(document);

        entity.AllowReprocessing = document.AllowReprocessing;
        entity.Name = document.Name;
        entity.Description = document.Description;
        entity.IsInput = AppCapabilities.IsInput(document.Capabilities);
        entity.AvailableSettings = document.AvailableSettings.Select(MapToAppSettingPart).ToList();

        // The doubled braces in the interpolated string produce a literal "{?appId}" template
        // segment.
        entity.Links.Add("InstanceTemplate", QualifyIn("appinstances", $"/template{{?appId}}", new { appId = document.Id }));

        if (document.Package == null)
            return entity;

        if (document.Package.Icon != null)
        {
            entity.Links.Add("Icon", Qualify($"/{{appId}}/icon", new { appId = document.Id }));
        }
        else if (document.Package.IconUrl != null)
        {
            // > If defined, always links to anything via normal HTTP Get.
            // > https://docs.nuget.org/create/nuspec-reference#embedding-the-icon-within-a-nuget-package
            entity.Links.Add("Icon", new Link(document.Package.IconUrl.ToString()));
        }

        entity.Package = new AppPackagePart
        {
            NuGetFeedId = document.Package.NuGetFeedId,
            PackageId = document.Package.PackageId,
            Version = document.Package.Version,
            Authors = document.Package.Authors,
            LicenseUrl = UrlToString(document.Package.LicenseUrl),
            UpdateAvailable = document.Package.UpdateAvailable
        };
        // The "{?version,force}" template matches the query parameters that UpdatePackage binds.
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
        // A missing app returns 404 before any audit entry is written.
        if (!DocumentSession.TryLoad(RequireId<HostedApp>(id), out HostedApp? document))
            return NotFound();

        // The Where query is deferred, so it runs again each time it is enumerated: once in the
        // audit callback and again in the cleanup loop after removal.
        var instances = GetInstances(id);

        var audit = AuditOperation.Begin(
            AuditLog,
            CurrentPrincipal,
            "App",
            "Uninstall",
            @add =>
            {
                @add("Entity", document, true);
                @add("DependentAppInstanceIds", instances.Select(i => i.Id).ToArray(), false);
            },
            "Uninstalling app package {Name}/{PackageId} {PackageVersion} with id {AppId}, and stopping dependent instances",
            document.Name,
            document.Package?.PackageId,
            document.Package?.Version,
            document.Id);

        IActionResult actionResult;
        try
        {
            actionResult = RemoveEntity(id);
            // A result with status 300 or above abandons the audit and is returned without
            // touching any instance.
            if (actionResult is Response { StatusCode: >= 300 })
            {
                audit.Abandon("Rejected request to remove app package entity");
                return actionResult;
            }
        }
        catch (Exception ex)
        {
            audit.Fail(ex, "Could not remove the app package entity");
            throw;
        }

        // The audit completes before instance cleanup, so a per-instance failure is only logged
        // and does not change the response.
        audit.Complete("Removed app package entity; instances will now be stopped");

        foreach (var inst in instances)
        {
            try
            {
                // Each instance is unloaded before its storage is removed. An exception for one
                // instance is logged, and the loop moves on to the next.
                _appRunner.Value.Unload(inst.Id);
                _appData.Value.RemoveStorage(inst);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to remove storage for {AppInstanceId}", inst.Id);
            }
        }

        return actionResult;
    }

    /// <summary>
    /// Each instance whose AppId matches the updated app is reloaded before the base update handler
    /// runs.
    /// </summary>
    protected override void OnUpdated(HostedApp document)
    {
        foreach (var inst in GetInstances(document.Id))
        {
            _appRunner.Value.Reload(inst.Id!);
        }
        base.OnUpdated(document);
    }

    IEnumerable<AppInstance> GetInstances(string? documentId)
    {
        var dependentInstances = DocumentSession
            .LoadAll<AppInstance>()
            .Where(inst => inst.AppId == documentId);
        return dependentInstances;
    }

    /// <summary>
    /// DisplayName falls back to Name, and Type is sent as the enum's name. AllowedValues stays
    /// null when the setting defines none, rather than becoming an empty list.
    /// </summary>
    public static AppSettingPart MapToAppSettingPart(AppSetting appSetting)
    {
        return new AppSettingPart
        {
            Name = appSetting.Name,
            DisplayName = appSetting.DisplayName ?? appSetting.Name,
            HelpText = appSetting.HelpText,
            IsOptional = appSetting.IsOptional,
            Type = appSetting.Type.ToString(),
            AllowedValues = appSetting.AllowedValues?.Select(av => new AppSettingValuePart { Value = av.Value, Description = av.Description }).ToList(),
            Syntax = appSetting.Syntax
        };
    }
}
