/*
 * Exposes app instances over HTTP: listing, reading, creating, updating and removing them, plus
 * per-instance metric histograms, package icons, prefilled templates and manual invocation against
 * a stored event. The CRUD actions go through inherited entity helpers, and the overrides here
 * shape the exchange. ToEntity turns a stored AppInstance into a response and trims it for
 * principals without Project permission. ToExistingDocument checks an incoming entity against its
 * HostedApp's settings and the signals it references before copying it onto the document.
 * OnCreated, OnUpdated and OnRemoved hand the instance id to the app runner so the running app
 * follows the stored one, and the BeginAudit overrides describe each change for the audit log.
 * Create and update are refused unless the host's execution policy is AllowAll.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Flare;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Seq.Api.Model.AppInstances;
using Seq.Api.Model.Signals;
using Seq.Config;
using Seq.Data;
using Seq.Data.Apps;
using Seq.Data.Feeds;
using Seq.Data.Security;
using Seq.Data.Signals;
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Events;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Queries;
using Seq.Engine.Semantics;
using Seq.Engine.Time;
using Seq.Engine.Yield;
using Seq.Server.Features.Apps;
using Seq.Server.Features.Apps.Runner;
using Seq.Server.Features.Apps.Storage;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Encryption;
using Seq.Server.Features.Installation;
using Seq.Server.Features.Installation.Definitions;
using Seq.Server.Web.Api.Shared;
using Seq.Server.Web.Security;
using Seq.Util.Collections;
using Serilog;
using LogSeverities = Seq.Api.Model.Diagnostics.LogSeverities;

namespace Seq.Server.Web.Api
{
    /// <summary>
    /// Controller for app instance documents; entities are the API shape and AppInstance is the
    /// stored document, with HostedApp supplying each instance's available settings and
    /// capabilities.
    /// </summary>
    [Route("api/appinstances")]
    sealed class AppInstancesController : EntityResourceController<AppInstanceEntity, AppInstance>
    {
        /// <summary>
        /// Services are held as Lazy, so each is only resolved when an action first reads Value;
        /// the host config is used directly by the execution policy checks.
        /// </summary>
        readonly Lazy<IDataStore> _dataStore;
        readonly Lazy<IAppRunner> _appRunner;
        readonly Lazy<IAppData> _appData;
        readonly Lazy<IPortableEncryption> _portableEncryption;
        readonly Lazy<AppPackageStore> _appPackageStore;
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

        [HttpGet, Route(""), Demand(Permission.Read, Verify = "Principals without `Project` permissions can only access basic details of available app instances.")]
        public IActionResult GetMany()
        {
            // The amount of detail in each listed item is decided per principal in ToEntity.
            return GetManyEntities();
        }

        [HttpPost, Route(""), Demand(Permission.System)]
        public IActionResult Create()
        {
            // Checked before CreateEntity runs, so nothing is stored or started when the policy
            // disallows apps; the exception carries a Forbidden status rather than BadRequest.
            if (_appHostConfig.GetEffectiveExecutionPolicy() != AppExecutionPolicy.AllowAll)
            {
                Log.Warning("Request by {CurrentPrincipal} to create an app instance, while execution policy forbids it", CurrentPrincipal.OnBehalfOfUserId);
                throw new BadRequestException("App execution is disabled on this system.", HttpStatusCode.Forbidden);
            }
            return CreateEntity();
        }

        [HttpGet, Route("{id}"), Demand(Permission.Read, Verify = "Principals without `Project` permissions can only access basic details of available app instances.")]
        public IActionResult GetSingle(string id)
        {
            return GetSingleEntity(id);
        }

        [HttpPut, Route("{id}"), Demand(Permission.System)]
        public IActionResult Update(string id)
        {
            // Same policy gate as Create; Remove has no such check, so instances can still be
            // deleted while execution is disabled.
            if (_appHostConfig.GetEffectiveExecutionPolicy() != AppExecutionPolicy.AllowAll)
            {
                Log.Warning("Request by {CurrentPrincipal} to update installed app instance {AppInstanceId}, while execution policy forbids it", CurrentPrincipal.OnBehalfOfUserId, id);
                throw new BadRequestException("App execution is disabled on this system.", HttpStatusCode.Forbidden);
            }

            return UpdateEntity(id);
        }

        [HttpDelete, Route("{id}"), Demand(Permission.System)]
        public IActionResult Remove(string id)
        {
            return RemoveEntity(id);
        }

        [HttpGet, Route("resources"), Demand(Permission.Public)]
        public new IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        [HttpGet, Route("{id}/metrics/{measurement}"), Demand(Permission.Project)]
        public IActionResult GetMetric(string id, string measurement)
        {
            // An unknown id gives NotFound before the app runner is asked for metrics.
            if (!LoadSingle(id, out var instance))
                return NotFound();

            var metrics = _appRunner.Value.GetMetrics(instance.Id);

            RateCounter rateCounter;
            // Matching is case-insensitive: "Input.IngestedBytes" lowers to "input.ingestedbytes"
            // and selects the input byte counter. A null or unlisted measurement falls to default
            // and returns NotFound.
            switch (measurement?.ToLowerInvariant())
            {
                case "input.arrivedevents":
                    rateCounter = metrics.InputMetrics.ArrivedEvents;
                    break;
                case "input.ingestedevents":
                    rateCounter = metrics.InputMetrics.IngestedEvents;
                    break;
                case "input.ingestedbytes":
                    rateCounter = metrics.InputMetrics.IngestedBytes;
                    break;
                case "input.invalidpayloads":
                    rateCounter = metrics.InputMetrics.InvalidPayloads;
                    break;
                case "diagnosticinput.arrivedevents":
                    rateCounter = metrics.DiagnosticInputMetrics.ArrivedEvents;
                    break;
                case "diagnosticinput.ingestedevents":
                    rateCounter = metrics.DiagnosticInputMetrics.IngestedEvents;
                    break;
                case "diagnosticinput.ingestedbytes":
                    rateCounter = metrics.DiagnosticInputMetrics.IngestedBytes;
                    break;
                case "diagnosticinput.invalidpayloads":
                    rateCounter = metrics.DiagnosticInputMetrics.InvalidPayloads;
                    break;
                case "output.dispatchedevents":
                    rateCounter = metrics.OutputDispatchedEvents;
                    break;
                default:
                    return NotFound();
            }

            // Only the last day's histogram of the chosen rate counter is returned, converted to
            // its API type.
            var histogram = rateCounter.GetLastDayHistogram();
            return Json(histogram.ToApiType(), false);
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var description = base.DescribeResourceGroup();
            
            // Rewrite the default template link to include app id.
            description.Links.Remove("Template");
            // Template is removed before being re-added because the new template takes the
            // optional appId query parameter that MakeTemplate reads.
            description.Links.Add("Template", Qualify("/template{?appId}"));
            
            // Add new link to the metric endpoint.
            description.Links.Add("Metric", Qualify("/{id}/metrics/{measurement}"));
            
            return description;
        }

        [HttpGet, Route("template"), Demand(Permission.System)]
        public IActionResult GetTemplate()
        {
            return GetTemplateEntity();
        }

        [HttpGet, Route("{id}/icon"), Demand(Permission.Read, Verify = "Principals without `Project` permissions can only access basic details of available app instances.")]
        public async Task<IActionResult> GetIcon(string id)
        {
            // Each check short-circuits: a missing instance, a missing app, a package without an
            // embedded icon, or a missing NuGet feed all give NotFound before the package store is
            // touched.
            if (!LoadSingle(id, out var instance) ||
                !DocumentSession.TryLoad<HostedApp>(instance.AppId, out var app) ||
                app.Package?.Icon == null ||
                !DocumentSession.TryLoad<NuGetFeed>(app.Package.NuGetFeedId, out var feed))
            {
                return NotFound();
            }

            // The store may still find no icon inside the package, in which case icon is null and
            // the response is NotFound.
            var (icon, contentType) = await _appPackageStore.Value.TryGetEmbeddedIcon(feed, app.Package);
            if (icon == null)
                return NotFound();

            return new FileStreamResult(icon, contentType);
        }

        /// <summary>
        /// Builds a blank entity when no appId is given; with an appId it prefills the entity from
        /// that app's settings and capabilities.
        /// </summary>
        protected override AppInstanceEntity MakeTemplate()
        {
            var template = new AppInstanceEntity();
            if (!Request.Query.TryGetValue("appId", out var appIdValue))
                return template;

            // RequireId validates the raw query value as a HostedApp id; an id that names no
            // stored app is a BadRequest.
            var appId = RequireId<HostedApp>(appIdValue);
            if (!DocumentSession.TryLoad<HostedApp>(appId, out var app))
                throw new BadRequestException($"No app was found with id {appId}.", HttpStatusCode.BadRequest);

            template.AppId = appId;
            template.AcceptStreamedEvents = false;
            // Streaming starts off, while both invocation flags follow whether the app can be
            // invoked at all, so input apps get false for both.
            template.AcceptDirectInvocation = template.AcceptPrivilegedInvocation = AppCapabilities.CanInvoke(app.Capabilities);
            // Every available setting gets its default value, keyed by setting name.
            template.Settings = app.AvailableSettings.ToDictionary(s => s.Name, s => s.MakeDefaultValue());
            
            // Settings flagged as invocation parameters start out as overridable; the name list
            // and the definition list are built from the same filtered sequence, so they follow
            // the same order.
            var parameterSettings = app.AvailableSettings.Where(s => s.IsInvocationParameter);
            template.InvocationOverridableSettings = parameterSettings.Select(s => s.Name).ToList();
            template.InvocationOverridableSettingDefinitions = parameterSettings.Select(AppsController.MapToAppSettingPart).ToList();
            return template;
        }

        protected override AppInstanceEntity ToEntity(AppInstance document)
        {
            // The base conversion fills the common fields; the lines below add the fields that
            // anyone may read.
            var entity = base.ToEntity(document);
            // Uses Load rather than TryLoad, so the instance's app is expected to exist.
            var hostedApp = DocumentSession.Load<HostedApp>(document.AppId);
            
            entity.Title = document.Title;
            entity.InvocationOverridableSettings = document.InvocationOverridableSettings;
            // Definitions are included only for the names listed as overridable on the document,
            // looked up from the app's available settings.
            entity.InvocationOverridableSettingDefinitions = hostedApp.AvailableSettings
                .Where(s => document.InvocationOverridableSettings.Contains(s.Name))
                .Select(AppsController.MapToAppSettingPart).ToList();
            
            entity.AcceptStreamedEvents = document.AcceptStreamedEvents;
            entity.AcceptDirectInvocation = document.AcceptDirectInvocation;
            // This flag comes from the app's capabilities each time rather than from the document,
            // so ToExistingDocument never stores it.
            entity.AcceptPrivilegedInvocation = AppCapabilities.CanInvoke(hostedApp.Capabilities);
            
            var values = AppSettings.MapForPresentation(hostedApp, document.Settings);
            // Only principals with Project permission see the app id, all settings, suppression,
            // input settings, signal expression and live metrics; others get the basic fields plus
            // any overridable settings.
            if (CurrentPrincipalHasPermission(Permission.Project))
            {
                entity.AppId = document.AppId;
                entity.Settings = values;
                entity.SuppressionTime = document.SuppressionTime;
                entity.EventsPerSuppressionWindow = document.EventsPerSuppressionWindow;
                entity.InputSettings = document.InputSettings.ToEntity();
                entity.AppName = hostedApp.Name;
                entity.IsInput = AppCapabilities.IsInput(hostedApp.Capabilities);
                entity.StreamedSignalExpression = SignalsController.MapToSignalExpressionPartOrNull(document.StreamedSignalExpression!);
            
                // Clients on API versions below 8 also receive the signal expression under its
                // older InputSignalExpression name, with an explicit JSON null when there is none.
                if (AcceptedApiVersion < 8)
                {
                    // APIv7 supported only input signal expression
                    entity.ExtensionData = new Dictionary<string, JToken>
                    {
                        ["InputSignalExpression"] = entity.StreamedSignalExpression == null ? JValue.CreateNull() : JToken.FromObject(entity.StreamedSignalExpression)
                    };
                }
                
                var metrics = _appRunner.Value.GetMetrics(document.Id);
                entity.InputMetrics = metrics.InputMetrics.ToApiType();
                entity.DiagnosticInputMetrics = metrics.DiagnosticInputMetrics.ToApiType();
                
                // The per-minute rate is cast to int, which truncates, so 12.9 events per minute
                // is reported as 12.
                entity.OutputMetrics = new AppInstanceOutputMetricsPart
                {
                    DispatchedEventsPerMinute = (int)metrics.OutputDispatchedEvents.RatePerMinute
                };
                
                entity.ProcessMetrics = new AppInstanceProcessMetricsPart
                {
                    WorkingSetBytes = metrics.ProcessWorkingSetBytes,
                    IsRunning = metrics.IsRunning
                };
            }
            else if (document.InvocationOverridableSettings.Any())
            {
                // Without Project permission, only overridable settings are revealed: with
                // settings A, B and C and only B overridable, the entity carries just B so the
                // caller can supply it when invoking.
                entity.Settings = values
                    .Where(s => document.InvocationOverridableSettings.Contains(s.Key))
                    .Copy();
            }
            
            // The invoke link is added for every principal, as a template expecting the event id.
            entity.Links.Add("Invoke", Qualify("/" + entity.Id + "/invoke{?eventId}"));

            // An icon embedded in the package is served through this controller's icon route;
            // otherwise a package icon URL is linked directly; with neither, no Icon link is
            // added.
            if (hostedApp.Package?.Icon != null)
            {
                entity.Links.Add("Icon", Qualify("/{appInstanceId}/icon", new {appInstanceId = document.Id}));
            }
            else if (hostedApp.Package?.IconUrl != null)
            {
                entity.Links.Add("Icon", new Link(hostedApp.Package.IconUrl.ToString()));
            }
            
            return entity;
        }

        protected override void ToExistingDocument(AppInstanceEntity entity, AppInstance document)
        {
            // Writes are refused for clients below API version 8, with a NotImplemented status.
            if (AcceptedApiVersion < 8)
                throw new BadRequestException("The app instances API is more recent than the version supported by your client.", HttpStatusCode.NotImplemented);

            if (string.IsNullOrEmpty(entity.Title))
                throw new BadRequestException("Please provide a title for the app instance.", HttpStatusCode.BadRequest);
        
            // A null AppId throws inside the argument expression, before any load is attempted.
            var hostedApp = DocumentSession.Load<HostedApp>(entity.AppId ?? 
                throw new BadRequestException("An app id is required.", HttpStatusCode.BadRequest));
            
            var hasOverridableSettings = false;
            // Each required setting needs a non-empty value unless it is marked overridable. If
            // required setting X has no value but is listed as overridable, hasOverridableSettings
            // becomes true; if it is not listed, the request fails with the setting's display
            // name, or its name when there is none.
            foreach (var settingDefinition in hostedApp.AvailableSettings.Where(st => !st.IsOptional))
            {
                if (entity.Settings == null || !entity.Settings.TryGetValue(settingDefinition.Name, out var value) || string.IsNullOrEmpty(value))
                {
                    if (entity.InvocationOverridableSettings?.Contains(settingDefinition.Name) == true)
                    {
                        hasOverridableSettings = true;
                    }
                    else
                    {
                        throw new BadRequestException($"A value must be provided for the '{settingDefinition.DisplayName ?? settingDefinition.Name}' setting, or the setting marked as overridable.", HttpStatusCode.BadRequest);
                    }
                }
            }
            
            // Every name marked overridable has to be one of the app's available settings; an
            // unknown name fails the request.
            if (entity.InvocationOverridableSettings?.Count > 0)
            {
                foreach (var overridable in entity.InvocationOverridableSettings)
                {
                    if (hostedApp.AvailableSettings.All(available => available.Name != overridable))
                        throw new BadRequestException($"The setting `{overridable}` marked as overridable is not exposed by the app.", HttpStatusCode.BadRequest);
                }
            }

            // A required setting left to invocation-time overrides rules out streaming, so an
            // instance with a blank overridable required setting cannot also accept streamed
            // events.
            if (hasOverridableSettings && entity.AcceptStreamedEvents)
            {
                throw new BadRequestException("Events cannot be streamed to the app instance unless default values are provided for all overridable settings.", HttpStatusCode.BadRequest);
            }

            var signalExpressionPart = entity.StreamedSignalExpression;
            if (AcceptedApiVersion < 8 &&
                entity.ExtensionData != null &&
                entity.ExtensionData.TryGetValue("InputSignalExpression", out var fieldPropertyValue) &&
                fieldPropertyValue != null)
            {
                // APIv7 supported only input signal expression
                signalExpressionPart = fieldPropertyValue.ToObject<SignalExpressionPart>();
            }
            // Every signal the expression references must exist and must not be personal; an
            // absent expression yields no ids to check.
            var signalExpression = SignalsController.MapToSignalExpressionOrNull(signalExpressionPart);
            foreach (var referencedSignalId in signalExpression?.ReferencedSignalIds ?? Array.Empty<string>())
            {
                if (!DocumentSession.TryLoad<Signal>(referencedSignalId, out var signal))
                {
                    throw new BadRequestException($"The referenced signal `{referencedSignalId}` does not exist.", HttpStatusCode.BadRequest);
                }

                if (signal.IsPersonal())
                {
                    throw new BadRequestException($"The referenced signal '{signal.Title}' is a personal signal, and so cannot be used for an app input.", HttpStatusCode.BadRequest);
                }
            }

            // Apps that cannot be invoked may accept neither streamed events nor direct
            // invocation.
            if (!AppCapabilities.CanInvoke(hostedApp.Capabilities))
            {
                if (entity.AcceptStreamedEvents || entity.AcceptDirectInvocation)
                {
                    throw new BadRequestException("Input apps cannot accept streamed events or direct invocations.", HttpStatusCode.BadRequest);
                }
            }
            
            // All validation above runs before any assignment, so a rejected request leaves the
            // document unchanged.
            document.AcceptStreamedEvents = entity.AcceptStreamedEvents;
            document.AcceptDirectInvocation = entity.AcceptDirectInvocation;
            document.Title = entity.Title;
            document.AppId = entity.AppId;
            document.StreamedSignalExpression = signalExpression;
            document.SuppressionTime = entity.SuppressionTime;
            document.EventsPerSuppressionWindow = entity.EventsPerSuppressionWindow;
            // Incoming settings are converted for storage using the portable encryption service,
            // with the document's current settings passed in as well.
            document.Settings = AppSettings.MapForStorage(_portableEncryption.Value, hostedApp, entity.Settings, document.Settings, false);
            // A null overridable list is stored as an empty list, so the Contains and Any calls in
            // ToEntity always have a list to work on.
            document.InvocationOverridableSettings = entity.InvocationOverridableSettings ?? new List<string>();
            document.InputSettings = entity.InputSettings.ToDocument();
        }
        
        protected override void OnCreated(AppInstance instance)
        {
            // Called with the newly stored instance so the runner can load it by id.
            _appRunner.Value.Load(instance.Id);
        }

        protected override void OnUpdated(AppInstance instance)
        {
            // Reloads the running instance so it picks up the updated document.
            _appRunner.Value.Reload(instance.Id);
        }

        protected override void OnRemoved(AppInstance instance)
        {
            // The runner unloads the instance, and then the instance's app data storage is
            // removed.
            _appRunner.Value.Unload(instance.Id);
            _appData.Value.RemoveStorage(instance);
        }

        [HttpPost, Route("{id}/invoke"), Demand(Permission.Write, Verify = "The app instance `id` must be an output, and either accept direct invocation, or the principal must have `System` permissions.")]
        public IActionResult Invoke(string id, [FromQuery] string eventId)
        {
            // An event id that cannot be converted to an event key gives BadRequest before any
            // document is loaded.
            var key = eventId.ToEventKey();
            if (key == null)
                return BadRequest("A valid event id is required.");

            if (!DocumentSession.TryLoad<AppInstance>(id, out var instance))
                return NotFound();

            // An instance that does not accept direct invocation can still be invoked by a
            // principal with System permission; anyone else gets Forbidden.
            if (!instance.AcceptDirectInvocation && !CurrentPrincipalHasPermission(Permission.System))
                throw new BadRequestException("The app instance does not permit manual input.", HttpStatusCode.Forbidden);

            if (!DocumentSession.TryLoad<HostedApp>(instance.AppId, out var app))
                return NotFound();

            if (!AppCapabilities.CanInvoke(app.Capabilities))
                return BadRequest("The app is an input and cannot be invoked.");

            // Searches in reverse from the event's key for a single event, then compares keys, so
            // an event id that matches nothing, or finds only a different event, gives NotFound.
            var ev = _dataStore.Value.Search(take: 1, rangeBounds: DateTimeRangeBounds.None, expression: null, indexExpression: null, bounds: key, filterBounds: null, count: null, direction: TraversalDirection.Reverse, includeRendered: false, CancellationToken.None).Events.FirstOrDefault();
            if (ev?.Key != key.Value)
                return NotFound();

            // When the principal has a restricting query, an event that fails the filter is
            // reported as NotFound, the same as a missing event.
            var restrictQuery = RestrictIdQuery();
            if (restrictQuery != null)
            {
                var filter = UserExpressionSyntax.ParseStrict(restrictQuery);
                if (!_dataStore.Value.Test(filter, ev))
                    return NotFound();
            }

            // An empty body means no overrides; otherwise the body is read as a map from setting
            // name to value.
            var overrides = Request.ContentLength > 0 ? ReadBody<Dictionary<string, string>>() : new Dictionary<string, string>();
            if (!AppSettings.AreValidUserProvidedOverrides(app, instance, overrides!, CurrentPrincipal, AuditLog, out var error))
                return BadRequest(error!);

            // Overrides that pass validation are converted for storage on their own, with no
            // existing settings passed in.
            var storedOverrides = AppSettings.MapForStorage(_portableEncryption.Value, app, overrides!, null, true);
            // The invocation is recorded in the audit log before the runner is asked to invoke the
            // instance with the event and overrides.
            AuditOperation.Record(AuditLog, CurrentPrincipal, "App", "Invoke", "Invoking app instance {AppInstanceId}/{AppInstanceTitle} with event {EventId}", instance.Id, instance.Title, eventId);
            _appRunner.Value.Invoke(id, ev, storedOverrides);
            return Ok();
        }
        
        /// <summary>
        /// Turns on auditing for this entity type, so the inherited create, update and remove paths
        /// use the BeginAudit overrides below.
        /// </summary>
        protected override bool CanAuditEntity => true;

        protected override AuditOperation BeginAuditCreate(AppInstance document)
        {
            // Creation is audited as an App Start operation that carries the whole new document.
            return AuditOperation.Begin(AuditLog, CurrentPrincipal, "App", "Start", (add) =>
            {
                add("Entity", document, true);
            }, "Starting new app instance {Title} with id {AppInstanceId}", document.Title, document.Id);
        }

        protected override AuditOperation BeginAuditUpdate(AppInstance before, AppInstance after)
        {
            // Updates record both the document before and the document after the change.
            return AuditOperation.Begin(AuditLog, CurrentPrincipal, "App", "UpdateInstance", (add) =>
            {
                add("EntityBefore", before, true);
                add("EntityAfter", after, true);
            }, "Updating app instance with id {AppInstanceId}", before.Id);
        }

        protected override AuditOperation BeginAuditRemove(AppInstance document)
        {
            // Removal is audited as an App Stop operation that carries the removed document.
            return AuditOperation.Begin(AuditLog, CurrentPrincipal, "App", "Stop", (add) =>
            {
                add("Entity", document, true);
            }, "Stopping and removing app instance {Title} with id {AppInstanceId}", document.Title, document.Id);
        }
    }
}
