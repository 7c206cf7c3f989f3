/*
 * Serves app instances as an HTTP resource, converting stored AppInstance documents to API
 * entities on read and posted entities back to documents on write. After each create, update or
 * delete, it tells the app runner to load, reload or unload that instance. Password settings are
 * encrypted on write and masked with a sentinel on read; posting the sentinel back keeps the
 * stored ciphertext. A new instance gets its own bookmark document, which is positioned at the
 * newest event unless the instance is manual-only or runOnExisting is set. POST /{id}/invoke sends
 * one chosen event to an instance by hand, subject to the caller's event filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Nancy;
using Nancy.Extensions;
using Seq.Api.Model;
using Seq.Api.Model.AppInstances;
using Seq.Server.Data;
using Seq.Server.Data.Documents.Apps;
using Seq.Server.Data.Documents.Shared;
using Flare.Events;
using Flare.Events.Semantics;
using Seq.Server.Features.Authenticate;
using Seq.Server.Features.Encryption;
using Seq.Server.Features.Filtering;
using Seq.Server.Features.Runner;
using Seq.Server.Features.AppStorage;

namespace Seq.Server.Web.Api.AppInstances
{
    class AppInstancesModule : EntityResourceModule<AppInstanceEntity, AppInstance>
    {
        /// <summary>
        /// Sent in place of a stored non-empty password. When a client posts it back unchanged,
        /// MapForStorage keeps the previous encrypted value.
        /// </summary>
        const string PreservePassword = "[seq-preserve]";

        /// <summary>
        /// Each dependency is Lazy, so it is resolved only when a handler first reads .Value.
        /// </summary>
        readonly Lazy<IEventStore> _eventStore;
        readonly Lazy<IAppRunner> _appRunner;
        readonly Lazy<IAppData> _appData;
        readonly Lazy<IPortableEncryption> _masterKey;

        public AppInstancesModule(
            Lazy<IEventStore> eventStore, 
            Lazy<IAppRunner> appRunner,
            Lazy<IAppData> appData,
            Lazy<IPortableEncryption> masterKey)
        {
            _eventStore = eventStore;
            _appRunner = appRunner;
            _appData = appData;
            _masterKey = masterKey;
            
            // The instance id comes from the route and the event id from the query string;
            // IsAuthorized lets this path through ahead of the base check.
            Post["/{id}/invoke"] = p => this.Invoke((string)p.Id, (string)Request.Query.eventId);
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();
            // Replaces the base Template and Items links with versions that advertise the appId
            // and runOnExisting query parameters.
            group.Links.Remove("Template");
            group.Links.Add("Template", Qualify("/template{?appId}"));
            group.Links.Remove("Items");
            group.Links.Add("Items", Qualify("/{?runOnExisting}"));
            return group;
        }

        protected override Response GetTemplate()
        {
            var template = MakeTemplate();
            template.Links.Add("Create", Qualify("/{?runOnExisting}"));
            return Json(template);
        }

        protected override AppInstanceEntity MakeTemplate()
        {
            var result = new AppInstanceEntity();
            result.ChannelCapacity = 10000;

            // When appId is given, the template is prefilled from that app: input is manual-only
            // and every available setting takes its default. An unknown id gives a bad request.
            var appId = (string)Request.Query.appId;
            if (appId != null)
            {
                HostedApp app;
                if (!DocumentSession.TryLoad(appId, out app))
                    throw new BadRequestException("No app was found with ID " + appId);

                result.AppId = appId;
                result.IsManualInputOnly = true;
                result.Settings = app.AvailableSettings.ToDictionary(s => s.Name, s => s.MakeDefaultValue());
            }

            return result;
        }

        protected override AppInstanceEntity ToEntity(AppInstance document)
        {
            var entity = base.ToEntity(document);
            // The app definition is needed so MapForDisplay knows which settings are passwords.
            var app = DocumentSession.Load<HostedApp>(document.AppId);

            entity.Title = document.Title;
            entity.IsManualInputOnly = document.IsManualInputOnly;
            entity.DisallowManualInput = document.DisallowManualInput;
            entity.Links.Add("Invoke", Qualify($"/{entity.Id}/invoke{{?eventId}}"));

            // Non-administrators see only the title, the input flags and the invoke link; the app
            // id, signals, settings and throttling fields stay unset.
            if (CurrentPrincipal.IsAdministrator)
            {
                entity.AppId = document.AppId;
                entity.SignalIds = document.SignalIds.ToList();
                entity.Settings = MapForDisplay(app, document.Settings);
                entity.ArrivalWindow = document.ArrivalWindow;
                entity.ChannelCapacity = document.ChannelCapacity;
                entity.SuppressionTime = document.SuppressionTime;
                entity.EventsPerSuppressionWindow = document.EventsPerSuppressionWindow;
            }

            return entity;
        }

        Dictionary<string, string> MapForDisplay(HostedApp app, IDictionary<string, string> settings)
        {
            // App settings that are passwords are stored encrypted; rather than returning them, a sentinel value
            // indicates that the setting holds a password.
            var result = new Dictionary<string, string>(settings);
            foreach (var setting in app.AvailableSettings)
            {
                string value;
                // For example, a Password setting holding ciphertext is shown as [seq-preserve],
                // while an empty one stays "". Non-password values, and keys the app no longer
                // declares, pass through unchanged.
                if (setting.Type == AppSettingType.Password && result.TryGetValue(setting.Name, out value))
                    result[setting.Name] = String.IsNullOrEmpty(value) ? "" : PreservePassword; 
            }
            return result;
        }

        protected override AppInstance ToNewDocument(AppInstanceEntity entity)
        {
            var document = base.ToNewDocument(entity);

            var runOnExisting = (bool)Request.Query.runOnExisting;
            if (runOnExisting)
            {
                // Running over existing events is only accepted when an ArrivalWindow is set.
                if(!entity.ArrivalWindow.HasValue)
                    throw new BadRequestException("Apps cannot currently run over existing events unless disk buffering is used.");
            }
            
            // The bookmark keeps no last-read key for manual-only instances or when runOnExisting
            // is true. Otherwise it points at the newest stored event, so the app starts after it.
            var bookmark = new Bookmark();
            if (!entity.IsManualInputOnly && !runOnExisting)
                BookmarkLatest(bookmark);

            // The bookmark is stored as its own document and linked by id; ToExistingDocument
            // later loads it through this id.
            document.BookmarkId = DocumentSession.Create<Bookmark>(bookmark).Id;

            return document;
        }

        private void BookmarkLatest(Bookmark bookmark)
        {
            // We deliberately do something unusual here and read the last event _not_ through a filter, to ensure
            // that a filter can't blind the app to arrivals.
            var latest = _eventStore.Value.Get(new EventStoreRange {Direction = TraversalDirection.Reverse}).FirstOrDefault();
            // On an empty store the bookmark keeps no last-read key.
            if (latest != null)
                bookmark.LastReadEventKey = latest.Key;
        }

        protected override void ToExistingDocument(AppInstanceEntity entity, AppInstance document)
        {
            // All validation runs before any field of the document is changed, so a rejected
            // request leaves it as it was.
            if (String.IsNullOrEmpty(entity.Title))
                throw new BadRequestException("Please provide a title for the app instance");

            var app = DocumentSession.Load<HostedApp>(entity.AppId);

            // Every non-optional setting must be present and non-empty in the posted entity; a
            // posted password sentinel counts as non-empty.
            foreach (var setting in app.AvailableSettings.Where(st => !st.IsOptional))
            {
                string value;
                if (!entity.Settings.TryGetValue(setting.Name, out value) || String.IsNullOrEmpty(value))
                    throw new BadRequestException($"A value must be provided for the '{setting.DisplayName ?? setting.Name}' setting.");
            }
            
            // If the ingestion mode is being changed, we should reposition the bookmark.
            if (document.Id != null && 
                ((!entity.IsManualInputOnly && document.IsManualInputOnly) ||
                 (entity.ArrivalWindow != null && document.ArrivalWindow == null)))
            {
                // This runs when input switches from manual-only to automatic, or when an arrival
                // window is newly set, and is skipped when document.Id is null. Moving the
                // bookmark to the newest event makes the instance start from current arrivals.
                var bookmark = DocumentSession.Load<Bookmark>(document.BookmarkId);
                BookmarkLatest(bookmark);
                DocumentSession.Store(bookmark.Id, bookmark);
            }

            document.Title = entity.Title;
            document.AppId = entity.AppId;
            document.IsManualInputOnly = entity.IsManualInputOnly;
            // A null signal list becomes empty, and blank ids are dropped.
            document.SignalIds = (entity.SignalIds ?? new List<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
            document.ArrivalWindow = entity.ArrivalWindow;
            // Manual input can only be disallowed for instances that are not manual-only.
            document.DisallowManualInput = !entity.IsManualInputOnly && entity.DisallowManualInput;
            document.ChannelCapacity = entity.ChannelCapacity;
            document.SuppressionTime = entity.SuppressionTime;
            document.EventsPerSuppressionWindow = entity.EventsPerSuppressionWindow;

            // The previous settings are passed in so that a preserved password can keep its old
            // ciphertext.
            document.Settings = MapForStorage(app, document.Settings, entity.Settings);
        }

        Dictionary<string,string> MapForStorage(HostedApp app, Dictionary<string, string> previousSettings, Dictionary<string, string> postedSettings)
        {
            // The result is built only from the app's declared settings, so posted keys the app
            // doesn't declare are dropped.
            var result = new Dictionary<string, string>();
            foreach (var setting in app.AvailableSettings)
            {
                string value;
                if (postedSettings.TryGetValue(setting.Name, out value))
                {
                    if (setting.Type == AppSettingType.Password)
                    {
                        // Posting [seq-preserve] copies the old encrypted value, or "" if none was
                        // stored. An empty value clears the password, and any other value is
                        // encrypted with the master key.
                        if (value == PreservePassword)
                        {
                            string previous = null;
                            previousSettings?.TryGetValue(setting.Name, out previous);
                            result[setting.Name] = previous ?? "";
                        }
                        else if (String.IsNullOrEmpty(value))
                        {
                            result[setting.Name] = value;
                        }
                        else
                        {
                            result[setting.Name] = _masterKey.Value.EncryptToPackedString(value);
                        }
                    }
                    else
                    {
                        // Non-password values are stored as posted, with null becoming "".
                        result[setting.Name] = (value ?? "").ToString(CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    // A declared setting missing from the post gets its default value.
                    result[setting.Name] = setting.MakeDefaultValue();
                }
            }
            return result;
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
            // The runner is unloaded first, then the instance's storage directory is deleted.
            _appRunner.Value.Unload(instance.Id);
            _appData.Value.RemoveStorage(instance);
        }
        
        Response Invoke(string appInstanceId, string eventId)
        {
            // An event id that can't be parsed gives a 400.
            var eventKey = eventId.ToEventKey();
            if (eventKey == null)
                return BadRequest("A valid event ID is required");

            AppInstance instance;
            if (!DocumentSession.TryLoad(appInstanceId, out instance))
                return NotFound();

            if (instance.DisallowManualInput)
                return BadRequest("The app instance does not permit manual input");

            // Load the event directly, rather than reading through the filtered query range
            var ev = _eventStore.Value.Get(new EventStoreRange {StartFromKey = eventKey.Value}).FirstOrDefault();
            // The range starts at the key and can return a later event when the requested one is
            // absent, so the key comparison is what rejects that case.
            if (ev == null || ev.Key != eventKey.Value)
                return NotFound();

            // Make sure the event would have fit the filter
            var filter = RestrictIdQuery();
            // An event the caller's filter excludes is reported as not found, the same as a
            // missing one.
            if (filter != null && !filter.Includes(ev))
                return NotFound();
            
            _appRunner.Value.Invoke(appInstanceId, ev);

            // Success is an empty default response.
            return new Response();
        }

        protected override bool IsAuthorized()
        {
            // Any path ending in /invoke skips the base authorization check.
            if (Request.Url.Path.EndsWith("/invoke"))
                return true;

            return base.IsAuthorized();
        }
    }
}
