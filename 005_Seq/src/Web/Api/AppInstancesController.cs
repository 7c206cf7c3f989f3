/*
 * Serves the api/appinstances HTTP endpoints on top of EntityResourceController, converting stored
 * AppInstance documents to AppInstanceEntity API shapes in ToEntity and back in
 * ToExistingDocument. Create and Update first check the host's app execution policy. Incoming
 * entities are then checked against the HostedApp's settings, capabilities and referenced signals
 * before any document field is written. The OnCreated, OnUpdated and OnRemoved overrides tell the
 * app runner to load, reload or unload the instance, and the audit overrides describe each change.
 * Invoke resolves an event, applies the caller's query restrictions, validates per-call setting
 * overrides and hands the event to the runner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Flare;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Seq.Api.Model;
using Seq.Api.Model.Apps;
using Seq.Api.Model.AppInstances;
using Seq.Api.Model.Signals;
using Seq.Config;
using Seq.Data;
using Seq.Data.Apps;
using Seq.Data.Feeds;
using Seq.Data.Security;
using Seq.Data.Signals.Expressions;
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Expressions;
using Seq.Engine.Queries;
using Seq.Engine.Semantics;
using Seq.Features.Apps;
using Seq.Features.Apps.Runner;
using Seq.Features.Apps.Storage;
using Seq.Features.Audit;
using Seq.Features.Encryption;
using Seq.Features.Installation;
using Seq.Features.Installation.Definitions;
using Seq.Util.Collections;
using Seq.Web.Api.Shared;
using Seq.Web.Security;

namespace Seq.Web.Api;

[Route("api/appinstances")]
sealed class AppInstancesController :
    EntityResourceController<AppInstanceEntity, AppInstance>
{
    /// <summary>
    /// Services are wrapped in Lazy, so each one is resolved only when an action first reads its
    /// Value; a non-Project principal listing instances never touches the app runner, for example.
    /// </summary>
    readonly Lazy<IDataStore> _dataStore;
    readonly Lazy<IAppRunner> _appRunner;
    readonly Lazy<IAppData> _appData;
    readonly Lazy<IPortableEncryption> _portableEncryption;
    readonly Lazy<AppPackageStore> _appPackageStore;
    /// <summary>
    /// Read directly rather than lazily, because Create and Update need the execution policy before
    /// they do anything else.
    /// </summary>
    readonly SeqAppHostConfig _appHostConfig;

    public AppInstancesController(
        Lazy<IDataStore> dataStore,
        Lazy<IAppRunner> appRunner,
        Lazy<IAppData> appData,
        Lazy<IPortableEncryption> portableEncryption,
        Lazy<AppPackageStore> appPackageStore,
        SeqAppHostConfig appHostConfig)
    {
        _dataStore = dataStore;
        _appRunner = appRunner;
        _appData = appData;
        _portableEncryption = portableEncryption;
        _appPackageStore = appPackageStore;
        _appHostConfig = appHostConfig;
    }

    [HttpGet]
    [Route("")]
    [Demand(Permission.Read, Verify = "Principals without `Project` permissions can only access basic details of available app instances.")]
    public IActionResult GetMany()
    {
        return GetManyEntities();
    }

    [HttpPost]
    [Route("")]
    [Demand(Permission.System)]
    public async new Task<IActionResult> Create()
    {
        // Only the AllowAll policy lets creation through; any other policy turns the request into
        // a 403 and a logged warning.
        if (_appHostConfig.GetEffectiveExecutionPolicy() != AppExecutionPolicy.AllowAll)
        {
            Log.Warning("Request by {CurrentPrincipal} to create an app instance, while execution policy forbids it", CurrentPrincipal.OnBehalfOfUserId);
            throw new BadRequestException("App execution is disabled on this system.", HttpStatusCode.Forbidden);
        }

        return await base.CreateEntityAsync();
    }

    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.Read, Verify = "Principals without `Project` permissions can only access basic details of available app instances.")]
    public IActionResult GetSingle(string id)
    {
        return GetSingleEntity(id);
    }

    [HttpPut]
    [Route("{id}")]
    [Demand(Permission.System)]
    public async new Task<IActionResult> Update(string id)
    {
        // Same gate as Create. GetMany, GetSingle and Remove are not gated, so existing instances
        // can still be read or removed while execution is restricted.
        if (_appHostConfig.GetEffectiveExecutionPolicy() != AppExecutionPolicy.AllowAll)
        {
            Log.Warning("Request by {CurrentPrincipal} to update installed app instance {AppInstanceId}, while execution policy forbids it", CurrentPrincipal.OnBehalfOfUserId, id);
            throw new BadRequestException("App execution is disabled on this system.", HttpStatusCode.Forbidden);
        }

        return await base.UpdateEntityAsync(id);
    }

    [HttpDelete]
    [Route("{id}")]
    [Demand(Permission.System)]
    public new IActionResult Remove(string id)
    {
        // Removal skips the execution-policy check, and OnRemoved then unloads the instance and
        // deletes its stored app data.
        return RemoveEntity(id);
    }

    [HttpGet]
    [Route("resources")]
    [Demand(Permission.Public)]
    public new IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    [HttpGet]
    [Route("{id}/metrics/{measurement}")]
    [Demand(Permission.Project)]
    public IActionResult GetMetric(string id, string measurement)
    {
        // An id that cannot be loaded returns 404 before the runner is asked for metrics.
        if (!LoadSingle(id, out var appInstance))
            return NotFound();

        var metrics = _appRunner.Value.GetMetrics(appInstance.Id);
        RateCounter counter;
        // Matching ignores case, so "Input.ArrivedEvents" selects the same counter as
        // "input.arrivedevents". A null or unknown measurement falls to the default and returns
        // 404.
        switch (measurement?.ToLowerInvariant())
        {
            case "input.arrivedevents": counter = metrics.InputMetrics.ArrivedEvents; break;
            case "input.ingestedevents": counter = metrics.InputMetrics.IngestedEvents; break;
            case "input.ingestedbytes": counter = metrics.InputMetrics.IngestedBytes; break;
            case "input.invalidpayloads": counter = metrics.InputMetrics.InvalidPayloads; break;

            case "diagnosticinput.arrivedevents": counter = metrics.DiagnosticInputMetrics.ArrivedEvents; break;
            case "diagnosticinput.ingestedevents": counter = metrics.DiagnosticInputMetrics.IngestedEvents; break;
            case "diagnosticinput.ingestedbytes": counter = metrics.DiagnosticInputMetrics.IngestedBytes; break;
            case "diagnosticinput.invalidpayloads": counter = metrics.DiagnosticInputMetrics.InvalidPayloads; break;

            case "output.dispatchedevents": counter = metrics.OutputDispatchedEvents; break;
            case "output.failedevents": counter = metrics.OutputFailedEvents; break;

            default: return NotFound();
        }

        // Only the last day of the chosen counter's history is returned, converted to the API
        // histogram type.
        var hist = counter.GetLastDayHistogram().ToApiType();
        return Json(hist);
    }

    protected override ResourceGroup DescribeResourceGroup()
    {
        var resources = base.DescribeResourceGroup();
        // The base Template link is replaced rather than added a second time, so that clients see
        // the {?appId} form that MakeTemplate reads.
        resources.Links!.Remove("Template");
        resources.Links!.Add("Template", Qualify("/template{?appId}"));
        resources.Links!.Add("Metric", Qualify("/{id}/metrics/{measurement}"));
        return resources;
    }

    [HttpGet]
    [Route("template")]
    [Demand(Permission.System)]
    public IActionResult GetTemplate()
    {
        return GetTemplateEntity();
    }

    [HttpGet]
    [Route("{id}/icon")]
    [Demand(Permission.Read, Verify = "Principals without `Project` permissions can only access basic details of available app instances.")]
    public async Task<IActionResult> GetIcon(string id)
    {
        // The checks short-circuit left to right, and any failure gives 404. An app that has only
        // an IconUrl and no embedded icon also gets 404 here; ToEntity links such apps straight to
        // the URL instead.
        if (!LoadSingle(id, out var appInstance) ||
            !DocumentSession.TryLoad<HostedApp>(appInstance.AppId, out var app) ||
            app.Package?.Icon == null ||
            !DocumentSession.TryLoad<NuGetFeed>(app.Package.NuGetFeedId, out var feed))
        {
            return NotFound();
        }

        // The icon is read from the package on the app's NuGet feed. A null stream means none was
        // found, and only then may contentType be null.
        var (stream, contentType) = await _appPackageStore.Value.TryGetEmbeddedIcon(feed, app.Package);
        if (stream == null)
            return NotFound();

        return new FileStreamResult(stream, contentType!);
    }

    protected override AppInstanceEntity MakeTemplate()
    {
        var entity = new AppInstanceEntity();

        string appId;
        // Without an appId query value an empty template is returned. With one, the value goes
        // through RequireId<HostedApp>, and an unknown app id gives 400.
        if (Request.Query.TryGetValue("appId", out var appIds))
            appId = RequireId<HostedApp>(appIds!);
        else
            return entity;

        if (!DocumentSession.TryLoad<HostedApp>(appId, out var app))
            throw new BadRequestException($"No app was found with id {appId}.", HttpStatusCode.BadRequest);

        entity.AppId = appId;
        // Streaming starts off. Direct and privileged invocation both start as whether the app's
        // capabilities allow invocation at all.
        entity.AcceptStreamedEvents = false;
        entity.AcceptDirectInvocation = entity.AcceptPrivilegedInvocation = AppCapabilities.CanInvoke(app.Capabilities);
        // Every available setting is pre-filled with its default value, keyed by setting name.
        entity.Settings = app.AvailableSettings.ToDictionary(s => s.Name, s => s.MakeDefaultValue());

        // Settings flagged as invocation parameters start out overridable. Names and definitions
        // come from one filtered list, so the two lists share the same order.
        var overridable = app.AvailableSettings.Where(s => s.IsInvocationParameter).ToList();
        entity.InvocationOverridableSettings = overridable.Select(s => s.Name).ToList();
        entity.InvocationOverridableSettingDefinitions = overridable.Select(AppsController.MapToAppSettingPart).ToList();

        return entity;
    }

    protected override AppInstanceEntity ToEntity(AppInstance document)
    {
        var v = base.ToEntity(document);
        // Load rather than TryLoad is used here, so the instance's AppId is expected to refer to
        // an existing app.
        var app = DocumentSession.Load<HostedApp>(document.AppId);

        v.Title = document.Title;
        v.InvocationOverridableSettings = document.InvocationOverridableSettings;
        // Definitions follow the order of app.AvailableSettings, not the stored name list, and
        // include only names that the app still exposes.
        v.InvocationOverridableSettingDefinitions = app.AvailableSettings
            .Where(s => document.InvocationOverridableSettings.Contains(s.Name))
            .Select(AppsController.MapToAppSettingPart)
            .ToList();
        v.AcceptStreamedEvents = document.AcceptStreamedEvents;
        v.AcceptDirectInvocation = document.AcceptDirectInvocation;
        // The privileged flag is not stored on the document; it is recomputed from the app's
        // capabilities on every read.
        v.AcceptPrivilegedInvocation = AppCapabilities.CanInvoke(app.Capabilities);

        // Computed before the permission branch because both branches use it: the full map for
        // Project principals, a filtered copy for everyone else.
        var settings = AppSettings.MapForPresentation(app, document.Settings);

        // Project principals get full configuration and live runner metrics. Other principals see
        // only the title, flags, overridable lists and, at most, the overridable settings.
        if (CurrentPrincipalHasPermission(Permission.Project))
        {
            v.AppId = document.AppId;
            v.Settings = settings;
            v.SuppressionTime = document.SuppressionTime;
            v.EventsPerSuppressionWindow = document.EventsPerSuppressionWindow;
            v.InputSettings = document.InputSettings.ToApiType();
            v.AppName = app.Name;
            v.IsInput = AppCapabilities.IsInput(app.Capabilities);
            v.StreamedSignalExpression = SignalsController.MapToSignalExpressionPartOrNull(document.StreamedSignalExpression);

            // Clients below API version 8 also get the signal expression under the
            // InputSignalExpression key, with an explicit JSON null when there is none.
            if (AcceptedApiVersion < 8)
            {
                v.ExtensionData = new Dictionary<string, Newtonsoft.Json.Linq.JToken?>
                {
                    ["InputSignalExpression"] = v.StreamedSignalExpression == null ? Newtonsoft.Json.Linq.JValue.CreateNull() : Newtonsoft.Json.Linq.JToken.FromObject(v.StreamedSignalExpression)
                };
            }

            var metrics = _appRunner.Value.GetMetrics(document.Id);
            v.InputMetrics = metrics.InputMetrics.ToApiType();
            v.DiagnosticInputMetrics = metrics.DiagnosticInputMetrics.ToApiType();
            // Per-minute rates are truncated by the int cast, so 12.9 events per minute is
            // reported as 12.
            v.OutputMetrics = new AppInstanceOutputMetricsPart
            {
                DispatchedEventsPerMinute = (int)metrics.OutputDispatchedEvents.RatePerMinute,
                FailedEventsPerMinute = (int)metrics.OutputFailedEvents.RatePerMinute,
            };
            v.ProcessMetrics = new AppInstanceProcessMetricsPart
            {
                WorkingSetBytes = metrics.ProcessWorkingSetBytes,
                IsRunning = metrics.IsRunning,
            };
        }
        else if (document.InvocationOverridableSettings.Any())
        {
            // Only keys listed as overridable are copied, so a non-Project caller can see values
            // it may override. If the list is empty, Settings stays unset.
            v.Settings = settings
                .Where(s => document.InvocationOverridableSettings.Contains(s.Key))
                .Copy();
        }

        // The Invoke link is added for every caller; the Invoke action does its own permission
        // checks.
        v.Links!.Add("Invoke", Qualify("/" + v.Id + "/invoke{?eventId}"));
        // An embedded package icon takes precedence and is served through GetIcon; an IconUrl is
        // linked only when no embedded icon exists.
        if (app.Package?.Icon != null)
        {
            v.Links.Add("Icon", Qualify("/{appInstanceId}/icon", new {appInstanceId = document.Id}));
        }
        else if (app.Package?.IconUrl is not null)
        {
            v.Links.Add("Icon", new Link(app.Package.IconUrl.ToString()));
        }

        return v;
    }

    protected override void ToExistingDocument(AppInstanceEntity entity, AppInstance document)
    {
        // Writes require API version 8 or later; older clients get 501 before any field is
        // validated.
        if (AcceptedApiVersion < 8)
            throw new BadRequestException("The app instances API is more recent than the version supported by your client.", HttpStatusCode.NotImplemented);

        if (string.IsNullOrEmpty(entity.Title))
            throw new BadRequestException("Please provide a title for the app instance.", HttpStatusCode.BadRequest);

        var app = DocumentSession.Load<HostedApp>(entity.AppId ?? throw new BadRequestException("An app id is required.", HttpStatusCode.BadRequest));

        var inputsInvocable = false;

        // Each required setting needs a non-empty value unless it is marked overridable. For
        // example, a required "To" left empty but listed as overridable is accepted and sets
        // inputsInvocable; if it is not listed, the request fails with 400.
        foreach (var setting in app.AvailableSettings.Where(st => !st.IsOptional))
        {
            if (entity.Settings?.TryGetValue(setting.Name, out var value) != true || string.IsNullOrEmpty(value))
            {
                if (entity.InvocationOverridableSettings?.Contains(setting.Name) == true)
                    inputsInvocable = true;
                else
                    throw new BadRequestException($"A value must be provided for the '{setting.DisplayName ?? setting.Name}' setting, or the setting marked as overridable.", HttpStatusCode.BadRequest);
            }
        }

        // Every overridable name must match a setting the app exposes, so a stray "Foo" is
        // rejected with 400.
        if (entity.InvocationOverridableSettings?.Count > 0)
        {
            foreach (var overridable in entity.InvocationOverridableSettings)
            {
                if (app.AvailableSettings.All(available => available.Name != overridable))
                    throw new BadRequestException($"The setting `{overridable}` marked as overridable is not exposed by the app.", HttpStatusCode.BadRequest);
            }
        }

        // Streamed events carry no per-call overrides, so streaming needs a stored value for every
        // required setting.
        if (inputsInvocable && entity.AcceptStreamedEvents)
            throw new BadRequestException("Events cannot be streamed to the app instance unless default values are provided for all overridable settings.", HttpStatusCode.BadRequest);

        var inputSignalExpressionPart = entity.StreamedSignalExpression;
        if (AcceptedApiVersion < 8 && entity.ExtensionData != null && entity.ExtensionData.TryGetValue("InputSignalExpression", out var json) && json != null)
            inputSignalExpressionPart = json.ToObject<SignalExpressionPart?>();

        // A null expression yields no referenced ids and skips the loop. Otherwise every
        // referenced signal must exist and must not be personal.
        var signalExpression = SignalsController.MapToSignalExpressionOrNull(inputSignalExpressionPart);
        foreach (var signalId in signalExpression?.ReferencedSignalIds ?? [])
        {
            if (!DocumentSession.TryLoad<Data.Signals.Signal>(signalId, out var signal))
                throw new BadRequestException($"The referenced signal `{signalId}` does not exist.", HttpStatusCode.BadRequest);
            
            if (signal.IsPersonal())
                throw new BadRequestException($"The referenced signal '{signal.Title}' is a personal signal, and so cannot be used for an app input.", HttpStatusCode.BadRequest);
        }

        // Apps that cannot be invoked, which are inputs, must not accept streamed events or direct
        // invocations.
        if (!AppCapabilities.CanInvoke(app.Capabilities))
        {
            if (entity.AcceptStreamedEvents || entity.AcceptDirectInvocation)
                throw new BadRequestException("Input apps cannot accept streamed events or direct invocations.", HttpStatusCode.BadRequest);
        }

        // Fields are written only after every check has passed, so a rejected request leaves the
        // document unchanged.
        document.AcceptStreamedEvents = entity.AcceptStreamedEvents;
        document.AcceptDirectInvocation = entity.AcceptDirectInvocation;
        document.Title = entity.Title;
        document.AppId = entity.AppId;
        document.StreamedSignalExpression = signalExpression;
        document.SuppressionTime = entity.SuppressionTime;
        document.EventsPerSuppressionWindow = entity.EventsPerSuppressionWindow;
        // The previously stored settings are passed in alongside the new ones and the encryption
        // service.
        document.Settings = AppSettings.MapForStorage(_portableEncryption.Value, app, entity.Settings, document.Settings);
        // A missing overridable list is stored as empty, which keeps the Contains calls in
        // ToEntity non-null.
        document.InvocationOverridableSettings = entity.InvocationOverridableSettings ?? [];
        document.InputSettings = entity.InputSettings.ToDocument();
    }

    protected override void OnCreated(AppInstance instance)
    {
        // Once an instance is created, the runner is told to load it; updates reload it and
        // removals unload it.
        _appRunner.Value.Load(instance.Id);
    }

    protected override void OnUpdated(AppInstance instance)
    {
        _appRunner.Value.Reload(instance.Id);
    }

    protected override void OnRemoved(AppInstance instance)
    {
        _appRunner.Value.Unload(instance.Id);
        _appData.Value.RemoveStorage(instance);
    }

    [HttpPost]
    [Route("{id}/invoke")]
    [Demand(Permission.Write, Verify = "The app instance `id` must be an output, and either accept direct invocation, or the principal must have `System` permissions.")]
    public async Task<IActionResult> Invoke(string id, [FromQuery] string? eventId)
    {
        // The event id is parsed into a key before anything is loaded; an unparseable id returns
        // 400.
        var eventKey = EventAsDocument.ToEventKey(eventId, false);
        if (eventKey == null)
            return BadRequest("A valid event id is required.");

        if (!DocumentSession.TryLoad<AppInstance>(id, out var instance))
            return NotFound();

        // Without System permission, a caller can invoke only instances that accept direct
        // invocation; anyone else gets 403.
        if (!instance.AcceptDirectInvocation && !CurrentPrincipalHasPermission(Permission.System))
            throw new BadRequestException("The app instance does not permit manual input.", HttpStatusCode.Forbidden);

        if (!DocumentSession.TryLoad<HostedApp>(instance.AppId, out var app))
            return NotFound();

        if (!AppCapabilities.CanInvoke(app.Capabilities))
            return BadRequest("The app is an input and cannot be invoked.");

        var dataStore = _dataStore.Value;

        // The search is asked for a single event at the key. Comparing keys afterwards ensures
        // that a different event returned by the search is treated as not found.
        var @event = dataStore.Search(1, default, null, null, eventKey).Events.FirstOrDefault();
        if (@event == null || @event.Key != eventKey)
            return NotFound();

        // If the caller's queries are restricted, the event must pass that filter. Otherwise it is
        // reported as not found rather than forbidden.
        var queryRestrictions = RestrictIdQuery();
        if (queryRestrictions != null && !dataStore.Test(UserExpressionSyntax.ParseStrictFilter(queryRestrictions), @event))
            return NotFound();

        // A missing or zero Content-Length means no overrides, and the body is not read. Otherwise
        // the body is parsed as a map from setting name to value.
        Dictionary<string, string?> userProvidedSettings = Request.ContentLength.GetValueOrDefault() != 0 ? await ReadBodyAsync<Dictionary<string, string?>>() : new Dictionary<string, string?>();

        // Overrides are validated against the app and instance for the current principal before
        // they are mapped or used.
        if (!AppSettings.AreValidUserProvidedOverrides(app, instance, userProvidedSettings, CurrentPrincipal!, AuditLog, out var error))
            return BadRequest(error);

        // Unlike ToExistingDocument, this mapping is given no previously stored settings; only the
        // caller's overrides go to the runner.
        var appSettings = AppSettings.MapForStorage(_portableEncryption.Value, app, userProvidedSettings);

        // The audit record is written before the runner is invoked.
        AuditOperation.Record(AuditLog, CurrentPrincipal, "App", "Invoke", "Invoking app instance {AppInstanceId}/{AppInstanceTitle} with event {EventId}", instance.Id, instance.Title, eventId!);
        _appRunner.Value.Invoke(id, @event, appSettings);

        return Ok();
    }

    /// <summary>
    /// Returning true marks app instance changes as auditable; the three Begin methods below
    /// describe each change.
    /// </summary>
    protected override bool CanAuditEntity => true;

    protected override AuditOperation BeginAuditCreate(AppInstance document)
    {
        // Creation is recorded as "Start" under the "App" category, with the new document attached
        // as "Entity".
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "App", "Start", add => add("Entity", document, true), "Starting new app instance {Title} with id {AppInstanceId}", document.Title, document.Id);
    }

    protected override AuditOperation BeginAuditUpdate(AppInstance before, AppInstance after)
    {
        // Updates attach both the before and after documents, so the audit entry shows what
        // changed.
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "App", "UpdateInstance", add =>
        {
            add("EntityBefore", before, true);
            add("EntityAfter", after, true);
        }, "Updating app instance with id {AppInstanceId}", before.Id);
    }

    protected override AuditOperation BeginAuditRemove(AppInstance document)
    {
        // Removal is recorded as "Stop", matching the runner unloading the instance in OnRemoved.
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "App", "Stop", add => add("Entity", document, true), "Stopping and removing app instance {Title} with id {AppInstanceId}", document.Title, document.Id);
    }
}
