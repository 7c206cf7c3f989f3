/*
 * Exposes app instances over HTTP by layering app-specific rules onto the generic entity module's
 * create, read, update and delete flow. Templates are seeded from a hosted app's settings.
 * ToNewDocument creates the bookmark that sets where a streaming instance starts reading.
 * ToExistingDocument checks the supplied settings against the app before copying fields onto the
 * stored document. The OnCreated, OnUpdated and OnRemoved hooks tell the app runner to load,
 * reload or unload the instance, and a separate invoke route feeds one stored event, with optional
 * setting overrides, to an instance on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Flare;
using Flare.Events;
using Flare.Events.Semantics;
using Nancy;
using Serilog;
using Seq.Api.Model;
using Seq.Api.Model.AppInstances;
using Seq.Server.Data;
using Seq.Server.Data.Documents.Apps;
using Seq.Server.Data.Documents.Shared;
using Seq.Server.Features.Apps;
using Seq.Server.Features.Apps.Runner;
using Seq.Server.Features.Apps.Storage;
using Seq.Server.Features.Encryption;
using Seq.Server.Features.Security;
using Seq.Server.Framework;
using Seq.Server.Util;

namespace Seq.Server.Web.Api
{
    /// <summary>
    /// Maps stored AppInstance documents to AppInstanceEntity resources and back, with
    /// AppInstanceEntity as the API shape.
    /// </summary>
    class AppInstancesModule : EntityResourceModule<AppInstanceEntity, AppInstance>
    {
        /// <summary>
        /// Dependencies are wrapped in Lazy, so each is resolved only when a handler first reads
        /// its Value.
        /// </summary>
        readonly Lazy<IEventStore> _eventStore;
        readonly Lazy<IAppRunner> _appRunner;
        readonly Lazy<IAppData> _appData;
        readonly Lazy<IPortableEncryption> _masterKey;

        /// <summary>
        /// Query string values are read dynamically and converted on assignment to typed locals
        /// such as string or bool.
        /// </summary>
        dynamic Query => Request.Query;

        public AppInstancesModule(Lazy<IEventStore> eventStore, Lazy<IAppRunner> appRunner, Lazy<IAppData> appData, Lazy<IPortableEncryption> masterKey)
        {
            _eventStore = eventStore;
            _appRunner = appRunner;
            _appData = appData;
            _masterKey = masterKey;
            // The event id comes from the query string, not the path, matching the {?eventId}
            // template advertised in ToEntity.
            Post["/{id}/invoke"] = p => Invoke(p.Id, Query.eventId);
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var resources = base.DescribeResourceGroup();

            // The default links are replaced with templated URIs that advertise the appId and
            // runOnExisting query parameters.
            resources.Links.Remove("Template");
            resources.Links.Add("Template", Qualify("/template{?appId}"));

            resources.Links.Remove("Items");
            resources.Links.Add("Items", Qualify("/{?runOnExisting}"));

            return resources;
        }

        protected override Response GetTemplate()
        {
            var template = MakeTemplate();
            template.Links.Add("Create", Qualify("/{?runOnExisting}"));
            return Json(template);
        }

        protected override AppInstanceEntity MakeTemplate()
        {
            var entity = new AppInstanceEntity();
            // New instances default to a channel capacity of 10000 whether or not an app id is
            // given.
            entity.ChannelCapacity = 10000;

            string templateAppId = Query.appId;
            if (templateAppId != null)
            {
                HostedApp app;
                // An unknown app id gives a 400 response rather than an empty template.
                if (!DocumentSession.TryLoad(templateAppId, out app))
                    throw new BadRequestException($"No app was found with id `{templateAppId}`.");

                entity.AppId = templateAppId;
                // A template built from an app starts as manual-input-only, and each setting the
                // app exposes is keyed by name to its default value.
                entity.IsManualInputOnly = true;
                entity.Settings = app.AvailableSettings.ToDictionary(s => s.Name, s => s.MakeDefaultValue());
            }

            return entity;
        }

        protected override AppInstanceEntity ToEntity(AppInstance document)
        {
            var resource = base.ToEntity(document);
            // The app is loaded without an existence check, so the code below expects the
            // referenced app to exist.
            var app = DocumentSession.Load<HostedApp>(document.AppId);

            resource.Title = document.Title;
            resource.IsManualInputOnly = document.IsManualInputOnly;
            resource.DisallowManualInput = document.DisallowManualInput;
            resource.InvocationOverridableSettings = document.InvocationOverridableSettings;
            // Definitions are produced only for overridable names that the app still exposes, so a
            // stale name yields no definition.
            resource.InvocationOverridableSettingDefinitions =
                app.AvailableSettings
                    .Where(s => document.InvocationOverridableSettings.Contains(s.Name))
                    .Select(AppsModule.MapToAppSettingPart)
                    .ToList();

            var presentedSettings = AppSettings.MapForPresentation(app, document.Settings);

            // These properties can only be set by an administrator; if an administrator is making the call, then include everything
            // in the response, otherwise filter to the settings explicitly exposed for overriding.
            if (CurrentPrincipal.IsAdministrator)
            {
                resource.AppId = document.AppId;
                resource.InputSignalExpression = SignalsModule.MapToSignalExpressionPartOrNull(document.InputSignalExpression);
                resource.Settings = presentedSettings;
                resource.ArrivalWindow = document.ArrivalWindow;
                resource.ChannelCapacity = document.ChannelCapacity;
                resource.SuppressionTime = document.SuppressionTime;
                resource.EventsPerSuppressionWindow = document.EventsPerSuppressionWindow;
                resource.ProcessedEventsPerMinute = _appRunner.Value.GetProcessedEventsPerMinute(document.Id);
            }
            else if (document.InvocationOverridableSettings.Any())
            {
                // Non-administrators see only the settings marked overridable; if there are none,
                // Settings stays as the base mapping left it.
                resource.Settings = presentedSettings.Where(s => document.InvocationOverridableSettings.Contains(s.Key)).Copy();
            }

            // The doubled braces produce a literal {?eventId} URI template in the link.
            resource.Links.Add("Invoke", Qualify($"/{resource.Id}/invoke{{?eventId}}"));

            if (app.Package?.IconUrl != null)
                resource.Links.Add("IconUrl", new Link(app.Package?.IconUrl.ToString()));

            return resource;
        }

        protected override AppInstance ToNewDocument(AppInstanceEntity entity)
        {
            var doc = base.ToNewDocument(entity);

            bool runOnExisting = Query.runOnExisting;
            if (runOnExisting)
            {
                // Running over existing events requires streaming input with an arrival window; a
                // manual-only instance or a missing window gives a 400.
                if (!entity.ArrivalWindow.HasValue || entity.IsManualInputOnly)
                    throw new BadRequestException("Apps cannot run over existing events unless streaming and disk buffering ('re-order input by timestamp') are used.");
            }

            var bookmark = new Bookmark();
            // Only a streaming instance that is not running over existing events is positioned at
            // the newest event, so it processes only events that arrive later; otherwise the
            // bookmark's key is left unset.
            if (!entity.IsManualInputOnly && !runOnExisting)
                BookmarkLatest(bookmark);
            doc.BookmarkId = DocumentSession.Create(bookmark).Id;

            return doc;
        }

        void BookmarkLatest(Bookmark bookmark)
        {
            // Reverse traversal makes the first result the newest event; on an empty store the
            // bookmark's key stays unset.
            var latest = _eventStore.Value.Get(new EventStoreRange { Direction = TraversalDirection.Reverse }).FirstOrDefault();
            if (latest != null)
                bookmark.LastReadEventKey = latest.Key;
        }

        protected override void ToExistingDocument(AppInstanceEntity entity, AppInstance document)
        {
            if (string.IsNullOrEmpty(entity.Title))
                throw new BadRequestException("Please provide a title for the app instance.");

            var app = DocumentSession.Load<HostedApp>(entity.AppId);

            // Every unknown setting name is reported, each as its own sentence joined into one 400
            // message.
            var extraSettingNames = entity.Settings.Keys.Except(app.AvailableSettings.Select(a => a.Name));
            if (extraSettingNames.Any())
            {
                var details = extraSettingNames.Select(extra => $"The setting `{extra}` specified for the app instance is not exposed by the app.");
                throw new BadRequestException(string.Join(" ", details));
            }

            // Set when a required setting has no value but is marked overridable. For example, a
            // required "ApiKey" left blank but listed as overridable sets this flag instead of
            // throwing.
            var anyOptionalOverridden = false;
            foreach (var required in app.AvailableSettings.Where(st => !st.IsOptional))
            {
                if (!entity.Settings.TryGetValue(required.Name, out var instanceValue) || string.IsNullOrEmpty(instanceValue))
                {
                    if (entity.InvocationOverridableSettings?.Contains(required.Name) == true)
                    {
                        anyOptionalOverridden = true;
                    }
                    else
                    {
                        throw new BadRequestException($"A value must be provided for the '{required.DisplayName ?? required.Name}' setting, or the setting marked as overridable.");
                    }
                }
            }

            // Each overridable name must match a setting the app exposes, even if it was never
            // given a value.
            if (entity.InvocationOverridableSettings?.Count > 0)
            {
                foreach (var overridable in entity.InvocationOverridableSettings)
                {
                    if (!app.AvailableSettings.Any(available => available.Name == overridable))
                        throw new BadRequestException($"The setting `{overridable}` marked as overridable is not exposed by the app.");
                }
            }

            // A streaming instance has no caller to supply the missing required values, so only
            // manual-only instances may leave them blank.
            if (anyOptionalOverridden && !entity.IsManualInputOnly)
                throw new BadRequestException("Events cannot be streamed to the app instance unless default values are provided for all overridable settings.");

            // Changing to streaming input, or adding a time window, should discard the event position; it becomes
            // meaningless as we are either backfilling or ignoring subsequent events.
            if (document.Id != null && ((!entity.IsManualInputOnly && document.IsManualInputOnly) || (entity.ArrivalWindow.HasValue && !document.ArrivalWindow.HasValue)))
            {
                var bookmark = DocumentSession.Load<Bookmark>(document.BookmarkId);
                BookmarkLatest(bookmark);
                DocumentSession.Store(bookmark.Id, bookmark);
            }

            document.Title = entity.Title;
            document.AppId = entity.AppId;
            document.IsManualInputOnly = entity.IsManualInputOnly;
            document.InputSignalExpression = MapInputSignalExpression(entity);
            document.ArrivalWindow = entity.ArrivalWindow;
            // Manual-only instances always store false here, because blocking manual input would
            // leave them with no input at all.
            document.DisallowManualInput = !entity.IsManualInputOnly && entity.DisallowManualInput;
            document.ChannelCapacity = entity.ChannelCapacity;
            document.SuppressionTime = entity.SuppressionTime;
            document.EventsPerSuppressionWindow = entity.EventsPerSuppressionWindow;
            // The existing stored settings and the master key are passed in so that new values can
            // be merged with the stored ones and encrypted.
            document.Settings = AppSettings.MapForStorage(_masterKey.Value, app, entity.Settings, document.Settings);
            // A null list is stored as empty, so the Contains and Any calls in ToEntity never see
            // null.
            document.InvocationOverridableSettings = entity.InvocationOverridableSettings ?? new List<string>();
        }

        static Data.Documents.Signals.Expressions.SignalExpression MapInputSignalExpression(AppInstanceEntity entity)
        {
            // Signal ids take precedence over an input expression, and blank ids are dropped
            // before they are intersected.
            if (entity.SignalIds?.Any() == true)
                return Seq.Server.Data.Documents.Signals.Expressions.SignalExpression.FromIntersectedIds(entity.SignalIds.Where(id => !string.IsNullOrWhiteSpace(id)));
            return SignalsModule.MapToSignalExpressionOrNull(entity.InputSignalExpression);
        }

        protected override void OnCreated(AppInstance instance)
        {
            _appRunner.Value.Load(instance.Id);
        }

        protected override void OnUpdated(AppInstance instance)
        {
            _appRunner.Value.Reload(instance.Id);
        }

        protected override void OnRemoved(AppInstance instance)
        {
            // The runner is unloaded before the instance's storage is removed.
            _appRunner.Value.Unload(instance.Id);
            _appData.Value.RemoveStorage(instance);
        }

        Response Invoke(string appInstanceId, string eventId)
        {
            // The id is parsed twice: once to reject invalid input with a 400, and once to take
            // the key.
            if (!EventAsDocument.ToEventKey(eventId).HasValue)
                return BadRequest("A valid event id is required.");
            var key = EventAsDocument.ToEventKey(eventId).Value;

            AppInstance instance;
            if (!DocumentSession.TryLoad(appInstanceId, out instance))
                return NotFound();

            if (instance.DisallowManualInput && !CurrentPrincipal.IsAdministrator)
            {
                Log.Warning("Attempt to manually invoke app instance {AppInstanceId} by principal {Principal}", instance.Id, CurrentPrincipal);
                return BadRequest("The app instance does not permit manual input.");
            }

            HostedApp app;
            if (!DocumentSession.TryLoad(instance.AppId, out app))
                return NotFound();

            var seekRange = new EventStoreRange
            {
                StartFromKey = key
            };

            // A seek from the key can return a later event, so the key is compared to require an
            // exact match.
            var stored = _eventStore.Value.Get(seekRange).FirstOrDefault();
            if (stored == null || stored.Key != key)
                return NotFound();

            // Events excluded by the signal restriction give a 404, just as missing events do.
            var signalFilter = RestrictIdQuery();
            if (signalFilter != null && !signalFilter.Includes(stored))
                return NotFound();

            // An empty body means no overrides; otherwise the body is read as a name-to-value
            // dictionary.
            var overrides = Request.Body.Length != 0 ? this.ReadBody<Dictionary<string, string>>() : new Dictionary<string, string>();
            if (!AppSettings.AreValidUserProvidedOverrides(app, instance, overrides, CurrentPrincipal, out string reason))
                return BadRequest(reason);

            // Overrides are mapped with no existing settings, so only the values supplied with
            // this request are encrypted and passed to the runner.
            var encrypted = AppSettings.MapForStorage(_masterKey.Value, app, overrides, null, true);
            _appRunner.Value.Invoke(appInstanceId, stored, encrypted);
            return new Response();
        }

        protected override bool IsAuthorized()
        {
            // Invoke requests skip the base authorization check; Invoke itself refuses
            // non-administrators when the instance disallows manual input.
            return Request.Url.Path.EndsWith("/invoke") || base.IsAuthorized();
        }
    }
}
