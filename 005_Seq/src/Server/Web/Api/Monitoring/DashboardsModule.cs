/*
 * Serves dashboards over HTTP as an entity resource. Callers may only see or change shared
 * dashboards (no owner) or their own personal ones, and only administrators may write shared ones.
 * ToExistingDocument validates an incoming entity and rebuilds the stored Dashboard from it, and
 * ToNewDocument runs it after its own owner and title checks; ToEntity maps a stored document back
 * out. After each create, update or remove, the lazily resolved alert processor is told, so active
 * alerts follow the saved dashboards. A separate route turns a query expression into a chart query
 * template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flare.Events.Filters;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Monitoring;
using Seq.Server.Data;
using Seq.Server.Data.Documents.Apps;
using Seq.Server.Data.Documents.Monitoring;
using Seq.Server.Features.Monitoring;
using Seq.Server.Util;

namespace Seq.Server.Web.Api.Monitoring
{
    class DashboardsModule : EntityResourceModule<DashboardEntity, Dashboard>
    {
        /// <summary>
        /// Resolved only on first use in OnCreated, OnUpdated or OnRemoved, so building the module
        /// does not build the processor.
        /// </summary>
        readonly Lazy<AlertProcessor> _alertProcessor;

        public DashboardsModule(Lazy<AlertProcessor> alertProcessor)
        {
            _alertProcessor = alertProcessor;
            // Reads the expression from the `q` query parameter; it is handled by
            // QueryToChartQuery and does not go through the entity load and save path.
            Get["/query/template"] = _ => QueryToChartQuery(Request.Query.q);
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var docs = base.DescribeResourceGroup();

            // The base Item and Items links are swapped for templates that advertise the `version`
            // parameter used for conflict checks and the `ownerId`/`shared` filters that Items
            // requires.
            docs.Links.Remove("Items");
            docs.Links.Remove("Item");
            docs.Links.Add("Item", Qualify("/{id}{?version}", escape: true));
            docs.Links.Add("Items", Qualify("/{?ownerId,shared}", escape: true));
            docs.Links.Add("QueryTemplate", Qualify("/query/template{?q}", escape: true));
            return docs;
        }

        protected override bool IsAuthorized()
        {
            // Access here is decided per dashboard by the owner checks in the overrides below, not
            // by this hook.
            return true;
        }

        Response QueryToChartQuery(string query)
        {
            Tuple<string, string>[] measurements;
            string[] groupBy;
            string where;
            // A blank expression, or one that cannot be read as a slice query, yields an empty
            // ChartQueryPart with a normal JSON response rather than an error.
            if (string.IsNullOrWhiteSpace(query) ||
                !UserExpressionSyntax.ToSliceQuery(query, out measurements, out where, out groupBy))
            {
                return Json(new ChartQueryPart(), false);
            }
            var response = new ChartQueryPart();
            // Item1 of each parsed tuple becomes the measurement value and Item2 its label.
            response.Measurements = measurements.Select(
                col => new MeasurementPart { Value = col.Item1, Label = col.Item2 }).ToList();
            response.Where = where;
            response.GroupBy = groupBy.ToList();
            return Json(response, false);
        }

        protected override bool LoadSingle(string id, out Dashboard document)
        {
            if (!base.LoadSingle(id, out document))
            {
                return false;
            }

            // A null owner means a shared dashboard, which loads for anyone. Owner ids compare
            // case-insensitively. Another user's personal dashboard gives 403 Forbidden rather
            // than reporting that it is not found.
            if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.Id, StringComparison.OrdinalIgnoreCase))
            {
                throw new BadRequestException("Only shared or personal dashboards are available.", HttpStatusCode.Forbidden);
            }

            return true;
        }

        protected override IEnumerable<Dashboard> Items()
        {
            string ownerId = Request.Query.ownerId;
            var shared = DefaultedBoolQuery("shared");
            // At least one of `ownerId` or `shared` must be given. An unfiltered listing is
            // refused with 400.
            if (string.IsNullOrEmpty(ownerId) && !shared)
            {
                throw new BadRequestException("Only shared or personal dashboards can be requested.", HttpStatusCode.BadRequest);
            }

            var includeOwner = !string.IsNullOrEmpty(ownerId);
            if (includeOwner) RequireId("user", ownerId);
            // An owner filter naming anyone but the current user is refused with 403.
            if (includeOwner && !ownerId.Equals(CurrentPrincipal.Id, StringComparison.OrdinalIgnoreCase))
            {
                throw new BadRequestException("Only shared or personal dashboards can be requested.", HttpStatusCode.Forbidden);
            }

            // Filters combine as a union. For example, `ownerId=<me>&shared=true` returns my
            // dashboards plus the shared ones, while `shared=true` alone returns only dashboards
            // whose OwnerId is null.
            return base.Items().Where(d =>
                (includeOwner && ownerId.Equals(d.OwnerId, StringComparison.OrdinalIgnoreCase)) ||
                (shared && d.OwnerId == null));
        }

        protected override void OnRemoving(Dashboard document)
        {
            // A shared dashboard can be removed only by an administrator, and a personal one only
            // by its owner, whether or not that owner is an administrator.
            if (document.OwnerId == null && !CurrentPrincipal.IsAdministrator)
            {
                throw new BadRequestException("Only administrators can remove shared dashboards.", HttpStatusCode.Forbidden);
            }

            if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.Id, StringComparison.OrdinalIgnoreCase))
            {
                throw new BadRequestException("Only shared or personal dashboards can be removed.", HttpStatusCode.Forbidden);
            }
        }

        protected override DashboardEntity MakeTemplate()
        {
            var ent = base.MakeTemplate();
            ent.Title = "New Dashboard";
            // New templates are personal to the caller by default. A client has to clear the owner
            // explicitly to make a shared dashboard.
            ent.OwnerId = CurrentPrincipal.Id;
            return ent;
        }

        protected override DashboardEntity ToEntity(Dashboard document)
        {
            var ent = base.ToEntity(document);
            // The Self link carries the current version, so a client that saves through it sends
            // that version back for the conflict check in ToExistingDocument.
            ent.Links["Self"] = Qualify("/{id}{?version}", new { document.Id, document.Version });
            ent.Title = document.Title;
            ent.OwnerId = document.OwnerId;
            ent.SignalIds = document.SignalIds;
            // Copies the tree field by field: charts, then their queries, then each query's
            // alerts.
            foreach (var chart in document.Charts)
            {
                var chartPart = new ChartPart
                {
                    Id = chart.Id,
                    Title = chart.Title,
                    SignalIds = chart.SignalIds,
                    DisplayStyle =
                    {
                        HeightRows = chart.DisplayStyle.HeightRows,
                        WidthColumns = chart.DisplayStyle.WidthColumns
                    }
                };
                ent.Charts.Add(chartPart);

                foreach (var query in chart.Queries)
                {
                    var queryPart = new ChartQueryPart
                    {
                        Id = query.Id,
                        Measurements = query.Measurements.Select(
                            m => new MeasurementPart { Value = m.Value, Label = m.Label }).ToList(),
                        SignalIds = query.SignalIds,
                        GroupBy = query.GroupBy,
                        Where = query.Where
                    };
                    chartPart.Queries.Add(queryPart);

                    queryPart.DisplayStyle.Type = query.DisplayStyle.Type;
                    queryPart.DisplayStyle.LineFillToZeroY = query.DisplayStyle.LineFillToZeroY;
                    queryPart.DisplayStyle.LineShowMarkers = query.DisplayStyle.LineShowMarkers;
                    queryPart.DisplayStyle.BarOverlaySum = query.DisplayStyle.BarOverlaySum;
                    queryPart.DisplayStyle.Palette = query.DisplayStyle.Palette;
                    
                    foreach (var alert in query.Alerts)
                    {
                        var alertPart = new AlertPart
                        {
                            Id = alert.Id,
                            Condition = alert.Condition,
                            MeasurementWindow = alert.MeasurementWindow,
                            StabilizationWindow = alert.StabilizationWindow,
                            SuppressionTime = alert.SuppressionTime,
                            Level = alert.Level,
                            NotificationAppInstanceId = alert.NotificationAppInstanceId,
                        };
                        queryPart.Alerts.Add(alertPart);
                    }
                }
            }
            return ent;
        }

        protected override Dashboard ToNewDocument(DashboardEntity entity)
        {
            // These checks come before the document exists. A null owner passes here, but the
            // admin check in ToExistingDocument still applies, because the new document is given
            // the same owner.
            if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.Id, StringComparison.OrdinalIgnoreCase))
            {
                throw new BadRequestException("Only shared or personal dashboards can be created.", HttpStatusCode.Forbidden);
            }

            if (string.IsNullOrWhiteSpace(entity.Title))
            {
                throw new BadRequestException("A dashboard title is required.");
            }

            var dashboard = new Dashboard(entity.Title) { OwnerId = entity.OwnerId };

            // All remaining validation and copying happen here. The title check is repeated there
            // because updates reach it directly.
            ToExistingDocument(entity, dashboard);

            return dashboard;
        }

        protected override void ToExistingDocument(DashboardEntity entity, Dashboard document)
        {
            if (string.IsNullOrWhiteSpace(entity.Title))
            {
                throw new BadRequestException("A dashboard title is required.");
            }

            // Any change that touches a shared dashboard needs an administrator. With a null owner
            // on either side, this covers editing a shared dashboard, sharing a personal one and
            // taking over a shared one.
            if ((entity.OwnerId == null || document.OwnerId == null) && !CurrentPrincipal.IsAdministrator)
            {
                throw new BadRequestException("Only administrators can create or edit shared dashboards.", HttpStatusCode.Forbidden);
            }

            // A non-administrator can never assign a dashboard to another user. Administrators are
            // held to the same rule.
            if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.Id, StringComparison.OrdinalIgnoreCase))
            {
                throw new BadRequestException("Only shared or personal dashboards can be edited.", HttpStatusCode.Forbidden);
            }

            // The normalized owner is what gets stored; when it is non-null it must also pass
            // RequireId as a user id.
            var ownerId = Normalize(entity.OwnerId);
            if (ownerId != null) RequireId("user", ownerId);

            // Optimistic concurrency check. If `version` is absent or not an integer, the check is
            // skipped. For example, a client loaded version 3, another save made it 4, and the
            // client sends version=3: it gets 409 Conflict.
            string v = Request.Query.version;
            int version;
            if (!string.IsNullOrWhiteSpace(v) && int.TryParse(v, out version) && version != document.Version)
            {
                throw new BadRequestException("The dashboard was edited by another user. Please undo and re-apply your changes.",
                    HttpStatusCode.Conflict);
            }

            // Only documents that already have an id are bumped. A new one keeps its initial
            // version.
            if (document.Id != null)
            {
                document.Version++;
            }

            document.Title = entity.Title;
            document.OwnerId = ownerId;
            document.SignalIds = Normalize(entity.SignalIds);
            // Charts are rebuilt from the request on every save. A chart left out of the entity is
            // dropped, and a supplied id is kept, otherwise a fresh one is made.
            document.Charts.Clear();
            foreach (var chartPart in entity.Charts)
            {
                if (string.IsNullOrWhiteSpace(chartPart.Title))
                {
                    throw new BadRequestException("A chart title is required.");
                }

                var chartId = Normalize(chartPart.Id) ?? DocumentSession.NewId<Chart>();
                RequireId("chart", chartId);
                var newChart = new Chart(chartId, chartPart.Title);
                document.Charts.Add(newChart);

                newChart.SignalIds = Normalize(chartPart.SignalIds);
                // A missing display style is replaced on the incoming part with a default one, so
                // the copies below always have a source.
                if (chartPart.DisplayStyle == null) chartPart.DisplayStyle = new ChartDisplayStylePart();
                newChart.DisplayStyle.HeightRows = chartPart.DisplayStyle.HeightRows;
                newChart.DisplayStyle.WidthColumns = chartPart.DisplayStyle.WidthColumns;

                foreach (var queryPart in chartPart.Queries)
                {
                    var queryId = Normalize(queryPart.Id) ?? DocumentSession.NewId<ChartQuery>();
                    RequireId("chartquery", queryId);
                    var newQuery = new ChartQuery(queryId);
                    newChart.Queries.Add(newQuery);
                    
                    // A measurement with a blank value is dropped silently. One with a value but
                    // no label fails the request. The exception is thrown inside Select, so it
                    // surfaces when ToList runs.
                    newQuery.Measurements = queryPart.Measurements
                        .Where(m => Normalize(m.Value) != null)
                        .Select(m =>
                        {
                            if (Normalize(m.Label) == null)
                            {
                                throw new BadRequestException(
                                    $"A label (`as`) is required for the value expression `{m.Value}`.");
                            }
                        
                            return new Measurement(Normalize(m.Value), Normalize(m.Label));
                        })
                        .ToList();
                    newQuery.SignalIds = Normalize(queryPart.SignalIds);
                    newQuery.Where = Normalize(queryPart.Where);
                    newQuery.GroupBy = Normalize(queryPart.GroupBy);
                    // Same defaulting as for chart display styles, here for the query's
                    // measurement display style.
                    if (queryPart.DisplayStyle == null) queryPart.DisplayStyle = new MeasurementDisplayStylePart();
                    newQuery.DisplayStyle.Type = queryPart.DisplayStyle.Type;
                    newQuery.DisplayStyle.LineFillToZeroY = queryPart.DisplayStyle.LineFillToZeroY;
                    newQuery.DisplayStyle.LineShowMarkers = queryPart.DisplayStyle.LineShowMarkers;
                    newQuery.DisplayStyle.BarOverlaySum = queryPart.DisplayStyle.BarOverlaySum;
                    newQuery.DisplayStyle.Palette = queryPart.DisplayStyle.Palette;

                    foreach (var alertPart in queryPart.Alerts)
                    {
                        // RequireId returns the checked app instance id, which is then loaded. An
                        // id that is valid but not found fails with 400.
                        var instance = RequireId("app instance", alertPart.NotificationAppInstanceId);

                        AppInstance notifier;
                        if (!DocumentSession.TryLoad(instance, out notifier))
                        {
                            throw new BadRequestException(
                                $"The notifying app associated with alert `{alertPart.Condition}` on {chartPart.Title} could not be loaded.");
                        }

                        // Notifier apps marked as disallowing manual input can be attached to
                        // alerts only by administrators.
                        if (notifier.DisallowManualInput && !CurrentPrincipal.IsAdministrator)
                        {
                            throw new BadRequestException($"Only administrators can send events to the notifying app instance specified for alert `{alertPart.Condition}` on {chartPart.Title}.");
                        }

                        // An existing alert id is kept so the alert processor can match it on
                        // update; otherwise a new id is made. The id is checked only after the
                        // Alert is built.
                        var alertId = Normalize(alertPart.Id) ?? DocumentSession.NewId<Alert>();
                        var newAlert = new Alert(
                            alertId,
                            Normalize(alertPart.Condition),
                            alertPart.MeasurementWindow,
                            alertPart.StabilizationWindow,
                            instance);
                        RequireId("alert", newAlert.Id);
                        newQuery.Alerts.Add(newAlert);
                        newAlert.SuppressionTime = alertPart.SuppressionTime;
                        newAlert.Level = alertPart.Level;
                    }
                }
            }

            // Flattens every alert across all charts and queries, groups them by id and keeps the
            // ids seen more than once. For example, two queries that both carry alert `a1` yield
            // ["a1"], and the save fails with 400.
            var duplicatedAlertIds = document.Charts
                .SelectMany(chart => chart.Queries,
                    (chart, query) => new { chart, query })
                .SelectMany(a => a.query.Alerts,
                    (a, alert) => new { a.chart, a.query, alert })
                .GroupBy(a => a.alert.Id, a => a.alert)
                .Where(sameId => sameId.Count() > 1)
                .Select(sameId => sameId.Key)
                .ToArray();

            if (duplicatedAlertIds.Any())
            {
                // Builds a readable list of the ids, each in backticks, for the error message.
                var listing = Language.List(duplicatedAlertIds.Select(id => $"`{id}`").ToArray());
                throw new BadRequestException(
                    $"The alert {Language.Pluralize("id", duplicatedAlertIds.Count())} {listing} are duplicated within the dashboard.");
            }
        }

        protected override void OnCreated(Dashboard document)
        {
            // Once the new dashboard is saved, the alert processor updates its active alerts from
            // it.
            _alertProcessor.Value.UpdateActiveAlerts(document, false);
        }

        protected override void OnRemoved(Dashboard document)
        {
            // Active alerts for the removed dashboard are dropped from the processor.
            _alertProcessor.Value.RemoveActiveAlerts(document);
        }

        protected override void OnUpdated(Dashboard document)
        {
            // After a save, the processor is updated from the rebuilt dashboard, so alerts that
            // were changed, added or removed take effect.
            _alertProcessor.Value.UpdateActiveAlerts(document, false);
        }
    }
}
