/*
 * Serves dashboards over HTTP on top of the generic entity module, converting between stored
 * Dashboard documents and API DashboardEntity models. A dashboard is either shared (null OwnerId)
 * or personal to the current principal, and LoadSingle, Items and OnRemoving check that rule on
 * reads and removals. Writes go from ToNewDocument into ToExistingDocument, which validates the
 * entity, rebuilds every chart, query and alert, and stores alert setting overrides through the
 * encryption service. The create, update and remove hooks then pass the saved document to the
 * alert processor so active alerts follow the dashboard. A separate query/template route turns a
 * user query into a chart query part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Monitoring;
using Seq.Server.Data;
using Seq.Server.Data.Documents.Monitoring;
using Seq.Server.Features.Apps;
using Seq.Server.Features.Encryption;
using Seq.Server.Features.Monitoring;
using Seq.Server.Util;
using Alert = Seq.Server.Data.Documents.Monitoring.Alert;
using AlertPart = Seq.Api.Model.Monitoring.AlertPart;
using ChartDisplayStylePart = Seq.Api.Model.Monitoring.ChartDisplayStylePart;
using DashboardEntity = Seq.Api.Model.Monitoring.DashboardEntity;
using Documents = Seq.Server.Data.Documents;
using HostedApp = Seq.Server.Data.Documents.Apps.HostedApp;

// ReSharper disable PossibleNullReferenceException

namespace Seq.Server.Web.Api
{
    class DashboardsModule : EntityResourceModule<DashboardEntity, Dashboard>
    {
        /// <summary>
        /// Lazy, so the alert processor is resolved only when one of the OnCreated, OnUpdated or
        /// OnRemoved hooks runs.
        /// </summary>
        readonly Lazy<AlertProcessor> _alertProcessor;
        /// <summary>
        /// Resolved only when ToExistingDocument stores alert setting overrides.
        /// </summary>
        readonly Lazy<IPortableEncryption> _encryption;

        public DashboardsModule(
            Lazy<AlertProcessor> alertProcessor,
            Lazy<IPortableEncryption> encryption)
        {
            _alertProcessor = alertProcessor;
            _encryption = encryption;

            // The q query parameter is the user query text; an absent or blank value makes
            // QueryToChartQuery return an empty ChartQueryPart.
            Get["/query/template"] = _ => QueryToChartQuery((string)Request.Query.q);
        }

        /// <summary>
        /// Replaces the default Items and Item links with URI templates that carry the version and
        /// the ownerId/shared filters, and advertises the query template route.
        /// </summary>
        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();
            group.Links.Remove("Items");
            group.Links.Remove("Item");
            group.Links.Add("Item", Qualify("/{id}{?version}", true));
            group.Links.Add("Items", Qualify("/{?ownerId,shared}", true));
            group.Links.Add("QueryTemplate", Qualify("/query/template{?q}", true));
            return group;
        }

        /// <summary>
        /// Any authenticated caller passes this gate; the shared-versus-personal checks are made
        /// per dashboard in the overrides below.
        /// </summary>
        protected override bool IsAuthorized() => true;

        [NotNull]
        Response QueryToChartQuery(string query)
        {
            // The parser fills these outputs. Each column tuple is (value, label), and an
            // unparseable or blank query returns an empty part instead of an error.
            Tuple<string, string>[] cols;
            string[] groupBy;
            string where;
            if (string.IsNullOrWhiteSpace(query) ||
                !Flare.Events.Filters.UserExpressionSyntax.ToSliceQuery(query, out cols, out where, out groupBy))
            {
                return Json(new ChartQueryPart(), false);
            }

            // Column order is kept: if parsing yields two column tuples, Measurements has two
            // entries in the same order.
            var result = new ChartQueryPart
            {
                Measurements = cols.Select(col => new MeasurementPart { Value = col.Item1, Label = col.Item2 }).ToList(),
                Where = where,
                GroupBy = groupBy.ToList()
            };

            return Json(result, false);
        }

        /// <summary>
        /// A missing document returns false as in the base class. A found document owned by someone
        /// else (owner ids are compared case-insensitively) is rejected with 403, so only shared
        /// and own dashboards can be fetched.
        /// </summary>
        protected override bool LoadSingle(string id, out Dashboard document)
        {
            if (!base.LoadSingle(id, out document))
                return false;

            if (document.OwnerId != null &&
                !document.OwnerId.Equals(CurrentPrincipal.Id, StringComparison.OrdinalIgnoreCase))
            {
                throw new BadRequestException("Only shared or personal dashboards are available.", HttpStatusCode.Forbidden);
            }

            return true;
        }

        /// <summary>
        /// Callers must ask for their own dashboards (ownerId), shared ones (shared), or both.
        /// Example: ownerId matching the current user with shared true returns that user's
        /// dashboards plus every dashboard with a null owner. Passing only shared returns just the
        /// null-owner ones.
        /// </summary>
        protected override IEnumerable<Dashboard> Items()
        {
            var ownerId = (string)Request.Query.ownerId;
            var shared = DefaultedBoolQuery("shared");
            if (string.IsNullOrEmpty(ownerId) && !shared)
                throw new BadRequestException("Only shared or personal dashboards can be requested.", HttpStatusCode.BadRequest);

            var includeOwner = !string.IsNullOrEmpty(ownerId);
            // An ownerId naming another user is Forbidden rather than simply filtered out, and a
            // matching ownerId must still be a valid user id.
            if (includeOwner && !ownerId.Equals(CurrentPrincipal.Id, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal dashboards can be requested.", HttpStatusCode.Forbidden);
            if (includeOwner)
                RequireId<Documents.Users.User>(ownerId);

            return base.Items().Where(d =>
                (includeOwner && ownerId.Equals(d.OwnerId, StringComparison.OrdinalIgnoreCase)) ||
                (shared && d.OwnerId == null));
        }

        /// <summary>
        /// Shared dashboards can be removed only by administrators, and personal ones only by their
        /// owner.
        /// </summary>
        protected override void OnRemoving(Dashboard document)
        {
            if (document.OwnerId == null && !CurrentPrincipal.IsAdministrator)
                throw new BadRequestException("Only administrators can remove shared dashboards.", HttpStatusCode.Forbidden);

            if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.Id, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal dashboards can be removed.", HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// New dashboards default to personal, owned by the current principal.
        /// </summary>
        protected override DashboardEntity MakeTemplate()
        {
            var result = base.MakeTemplate();
            result.Title = "New Dashboard";
            result.OwnerId = CurrentPrincipal.Id;
            return result;
        }

        /// <summary>
        /// Maps a stored dashboard to its API form, copying charts, queries, display styles and
        /// alerts, and adding a Self link that includes the version, which the client sends back
        /// for conflict detection.
        /// </summary>
        protected override DashboardEntity ToEntity(Dashboard document)
        {
            var entity = base.ToEntity(document);
            entity.Links["Self"] = Qualify("/{id}{?version}", new { id = document.Id, version = document.Version });

            entity.Title = document.Title;
            entity.OwnerId = document.OwnerId;
            entity.SignalExpression = SignalsModule.MapToSignalExpressionPartOrNull(document.SignalExpression);

            foreach (var chart in document.Charts)
            {
                var cp = new ChartPart
                {
                    Id = chart.Id,
                    Title = chart.Title,
                    SignalExpression = SignalsModule.MapToSignalExpressionPartOrNull(chart.SignalExpression),
                    DisplayStyle =
                    {
                        HeightRows = chart.DisplayStyle.HeightRows,
                        WidthColumns = chart.DisplayStyle.WidthColumns
                    }
                };
                entity.Charts.Add(cp);

                foreach (var query in chart.Queries)
                {
                    var q = new ChartQueryPart
                    {
                        Id = query.Id,
                        Measurements = query.Measurements.Select(m => new MeasurementPart
                        {
                            Value = m.Value,
                            Label = m.Label
                        }).ToList(),
                        SignalExpression = SignalsModule.MapToSignalExpressionPartOrNull(query.SignalExpression),
                        GroupBy = query.GroupBy,
                        Where = query.Where
                    };
                    cp.Queries.Add(q);

                    q.DisplayStyle.Type = query.DisplayStyle.Type;
                    q.DisplayStyle.LineFillToZeroY = query.DisplayStyle.LineFillToZeroY;
                    q.DisplayStyle.LineShowMarkers = query.DisplayStyle.LineShowMarkers;
                    q.DisplayStyle.BarOverlaySum = query.DisplayStyle.BarOverlaySum;
                    q.DisplayStyle.Palette = query.DisplayStyle.Palette;

                    foreach (var alert in query.Alerts)
                    {
                        // Each alert costs two loads, its notification app instance and that
                        // instance's hosted app. The app is needed so the stored overrides can be
                        // mapped for presentation.
                        var notificationApp = DocumentSession.Load<Documents.Apps.AppInstance>(alert.NotificationAppInstanceId);
                        var app = DocumentSession.Load<HostedApp>(notificationApp.AppId);
                        var alertPart = new AlertPart
                        {
                            Id = alert.Id,
                            Condition = alert.Condition,
                            MeasurementWindow = alert.MeasurementWindow,
                            StabilizationWindow = alert.StabilizationWindow,
                            SuppressionTime = alert.SuppressionTime,
                            Level = alert.Level,
                            NotificationAppInstanceId = alert.NotificationAppInstanceId,
                            NotificationAppSettingOverrides = AppSettings.MapForPresentation(app, alert.NotificationAppSettingOverrides)
                        };
                        q.Alerts.Add(alertPart);
                    }
                }
            }

            return entity;
        }

        /// <summary>
        /// Checks ownership and the title, sets OwnerId, then hands off to ToExistingDocument,
        /// which applies the rest and repeats the title check for the update path.
        /// </summary>
        protected override Dashboard ToNewDocument(DashboardEntity entity)
        {
            if (entity.OwnerId != null &&
                !entity.OwnerId.Equals(CurrentPrincipal.Id, StringComparison.OrdinalIgnoreCase))
            {
                throw new BadRequestException("Only shared or personal dashboards can be created.", HttpStatusCode.Forbidden);
            }

            if (string.IsNullOrWhiteSpace(entity.Title))
                throw new BadRequestException("A dashboard title is required.", HttpStatusCode.BadRequest);

            var document = new Dashboard(entity.Title)
            {
                OwnerId = entity.OwnerId
            };

            ToExistingDocument(entity, document);

            return document;
        }

        protected override void ToExistingDocument(DashboardEntity entity, Dashboard document)
        {
            if (string.IsNullOrWhiteSpace(entity.Title))
                throw new BadRequestException("A dashboard title is required.", HttpStatusCode.BadRequest);

            // Admin rights are needed whenever the incoming or stored owner is null. That covers
            // creating, editing, or converting a dashboard between shared and personal in either
            // direction. Example: a personal dashboard submitted with a null OwnerId requires an
            // administrator.
            if ((entity.OwnerId == null || document.OwnerId == null) && !CurrentPrincipal.IsAdministrator)
                throw new BadRequestException("Only administrators can create or edit shared dashboards.", HttpStatusCode.Forbidden);

            if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.Id, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal dashboards can be edited.", HttpStatusCode.Forbidden);

            // The normalized owner id is what gets stored, and when present it must name a valid
            // user.
            var ownerId = Normalize(entity.OwnerId);
            // ReSharper disable once AssignNullToNotNullAttribute
            if (ownerId != null) RequireId<Documents.Users.User>(ownerId);

            // Optimistic concurrency: if the version query parameter parses and differs from the
            // stored version, the edit is rejected with 409. Example: a client editing version 3
            // while the store holds 4 gets Conflict. An absent or non-numeric version skips the
            // check.
            var edited = (string)Request.Query.version;
            int version;
            if (!string.IsNullOrWhiteSpace(edited) && int.TryParse(edited, out version) && version != document.Version)
            {
                throw new BadRequestException(
                    "The dashboard was edited by another user. Please undo and re-apply your changes.",
                    HttpStatusCode.Conflict);
            }

            // Captured before Charts.Clear below, so the overrides already stored for each alert
            // can still be passed to MapForStorage. ToDictionary throws if stored alert ids
            // repeat, so they must be unique here.
            var existingAlertsById =
                document.Charts
                    .SelectMany(c => c.Queries)
                    .SelectMany(q => q.Alerts)
                    .ToDictionary(a => a.Id);

            // The version is bumped only when the document already has an Id, that is, on updates.
            if (document.Id != null) document.Version++;
            document.Title = entity.Title;
            document.OwnerId = ownerId;
            document.SignalExpression = SignalsModule.MapToSignalExpressionOrNull(entity.SignalExpression);

            // Charts are rebuilt from the entity, so any chart, query or alert left out of the
            // request is dropped.
            document.Charts.Clear();
            foreach (var chart in entity.Charts)
            {
                if (string.IsNullOrWhiteSpace(chart.Title))
                    throw new BadRequestException("A chart title is required.", HttpStatusCode.BadRequest);

                // A client-supplied chart id is kept, otherwise a new one is generated. Either way
                // it must pass RequireId. The same pattern applies to query and alert ids below.
                var c = new Chart(Normalize(chart.Id) ?? DocumentSession.NewId<Chart>(), chart.Title);
                // ReSharper disable once AssignNullToNotNullAttribute
                RequireId<Chart>(c.Id);
                document.Charts.Add(c);
                c.SignalExpression = SignalsModule.MapToSignalExpressionOrNull(chart.SignalExpression);
                // A missing display style is replaced with a default part on the request entity
                // before its values are copied.
                if (chart.DisplayStyle == null)
                    chart.DisplayStyle = new ChartDisplayStylePart();
                c.DisplayStyle.HeightRows = chart.DisplayStyle.HeightRows;
                c.DisplayStyle.WidthColumns = chart.DisplayStyle.WidthColumns;

                foreach (var query in chart.Queries)
                {
                    var q = new ChartQuery(Normalize(query.Id) ?? DocumentSession.NewId<ChartQuery>());
                    // ReSharper disable once AssignNullToNotNullAttribute
                    RequireId<ChartQuery>(q.Id);
                    c.Queries.Add(q);

                    // Measurements with a blank value are silently dropped, but one with a value
                    // and no label is rejected. Example: value count(*) with an empty label fails
                    // with the `as` message.
                    q.Measurements = query.Measurements.Where(m => Normalize(m.Value) != null).Select(m =>
                    {
                        if (Normalize(m.Label) == null)
                            throw new BadRequestException($"A label (`as`) is required for the value expression `{m.Value}`.", HttpStatusCode.BadRequest);

                        return new Measurement(Normalize(m.Value), Normalize(m.Label));
                    }).ToList();

                    q.SignalExpression = SignalsModule.MapToSignalExpressionOrNull(query.SignalExpression);
                    q.Where = Normalize(query.Where);
                    q.GroupBy = Normalize(query.GroupBy);

                    if (query.DisplayStyle == null)
                        query.DisplayStyle = new MeasurementDisplayStylePart();
                    q.DisplayStyle.Type = query.DisplayStyle.Type;
                    q.DisplayStyle.LineFillToZeroY = query.DisplayStyle.LineFillToZeroY;
                    q.DisplayStyle.LineShowMarkers = query.DisplayStyle.LineShowMarkers;
                    q.DisplayStyle.BarOverlaySum = query.DisplayStyle.BarOverlaySum;
                    q.DisplayStyle.Palette = query.DisplayStyle.Palette;

                    foreach (var alert in query.Alerts)
                    {
                        // The alert's notification app instance must be a valid id, must load,
                        // and, when it disallows manual input, can be used only by an
                        // administrator.
                        var notificationAppId = RequireId<Documents.Apps.AppInstance>(alert.NotificationAppInstanceId);
                        Documents.Apps.AppInstance notificationAppInstance;
                        if (!DocumentSession.TryLoad(notificationAppId, out notificationAppInstance))
                            throw new BadRequestException($"The notifying app associated with alert `{alert.Condition}` on {chart.Title} could not be loaded.", HttpStatusCode.BadRequest);
                        if (notificationAppInstance.DisallowManualInput && !CurrentPrincipal.IsAdministrator)
                            throw new BadRequestException($"Only administrators can send events to the notifying app instance specified for alert `{alert.Condition}` on {chart.Title}.", HttpStatusCode.BadRequest);

                        // Reusing a client-supplied alert id finds the previously stored
                        // overrides. A new id gets an empty dictionary, so nothing earlier is
                        // merged.
                        var alertId = Normalize(alert.Id) ?? DocumentSession.NewId<Alert>();
                        IReadOnlyDictionary<string, string> existingOverrides = new Dictionary<string, string>();

                        Alert preExisting;
                        if (existingAlertsById.TryGetValue(alertId, out preExisting))
                            existingOverrides = preExisting.NotificationAppSettingOverrides;

                        var appInstance = DocumentSession.Load<Documents.Apps.AppInstance>(alert.NotificationAppInstanceId);
                        var app = DocumentSession.Load<HostedApp>(appInstance.AppId);
                        string error;
                        // The submitted overrides are validated against the hosted app, the
                        // instance and the principal before anything is stored.
                        if (!AppSettings.AreValidUserProvidedOverrides(app, appInstance, alert.NotificationAppSettingOverrides, CurrentPrincipal, out error))
                        {
                            throw new BadRequestException(error, HttpStatusCode.BadRequest);
                        }

                        var a = new Alert(alertId, Normalize(alert.Condition), alert.MeasurementWindow, alert.StabilizationWindow, notificationAppId);

                        // ReSharper disable once AssignNullToNotNullAttribute
                        RequireId<Alert>(a.Id);

                        q.Alerts.Add(a);

                        a.SuppressionTime = alert.SuppressionTime;
                        a.Level = alert.Level;
                        // Overrides are stored using the encryption service, the app definition
                        // and the previously stored overrides for this alert id.
                        a.NotificationAppSettingOverrides = AppSettings.MapForStorage(_encryption.Value, app, alert.NotificationAppSettingOverrides, existingOverrides, true);
                    }
                }
            }

            // Runs after the rebuild so it sees every alert across all charts and queries. Ids are
            // grouped, and any id occurring more than once is reported. Example: two alerts both
            // given the same id produce a single error naming that id.
            var duplicateAlertIds = document.Charts
                .SelectMany(chart => chart.Queries, (chart, query) => new { chart, query })
                .SelectMany(a => a.query.Alerts, (a, alert) => new { a.chart, a.query, alert })
                .GroupBy(a => a.alert.Id, a => a.alert)
                .Where(sameId => sameId.Count() > 1)
                .Select(sameId => sameId.Key)
                .ToArray();

            if (duplicateAlertIds.Any())
            {
                var idList = Language.List(duplicateAlertIds.Select(id => $"`{id}`").ToArray());
                throw new BadRequestException($"The alert {Language.Pluralize("id", duplicateAlertIds.Length)} {idList} are duplicated within the dashboard.", HttpStatusCode.BadRequest);
            }
        }

        protected override void OnCreated(Dashboard document)
        {
            // Keeps the alert processor's active alerts in step with the newly created dashboard.
            _alertProcessor.Value.UpdateActiveAlerts(document, false);
        }

        protected override void OnRemoved(Dashboard document)
        {
            // Drops the removed dashboard's alerts from the alert processor.
            _alertProcessor.Value.RemoveActiveAlerts(document);
        }

        protected override void OnUpdated(Dashboard document)
        {
            // Same call as on creation, so edited or dropped alerts are reflected after an update.
            _alertProcessor.Value.UpdateActiveAlerts(document, false);
        }
    }
}
