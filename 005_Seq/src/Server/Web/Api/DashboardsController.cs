/*
 * Exposes an HTTP API for dashboards on top of a generic entity resource controller. The route
 * actions hand off to base helpers, which call back into the overrides here to load, list, map,
 * validate and audit documents. Every read, write and removal is limited to shared dashboards (no
 * owner) or dashboards owned by the user the principal acts for. Protected dashboards also need
 * the Project permission to create, change or remove. Incoming models rebuild the stored charts
 * and queries from scratch, and a shared dashboard is refused if any expression on it references a
 * personal signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Dashboarding;
using Seq.Api.Model.Shared;
using Seq.Data.Users;
using Seq.Data.Dashboarding;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Server.Web.Api.Results;
using Seq.Server.Web.Security;
using Seq.Server.Features.Audit;
using Seq.Data;
using Seq.Engine.Expressions;
using Seq.Engine.Util;
using System.Data;
using Seq.Data.Signals.Expressions;
using Chart = Seq.Data.Dashboarding.Chart;

namespace Seq.Server.Web.Api;

[Route("api/dashboards")]
sealed class DashboardsController : EntityResourceController<DashboardEntity, Dashboard>
{
    /// <summary>
    /// The base Item and Items link templates are removed and the same keys added back, so clients
    /// can ask for a specific version or filter by ownerId and shared. A QueryTemplate link is also
    /// advertised for the query conversion endpoint below.
    /// </summary>
    protected override ResourceGroup DescribeResourceGroup()
    {
        var group = base.DescribeResourceGroup();

        group.Links.Remove("Items");
        group.Links.Remove("Item");
        group.Links.Add("Item", Qualify("/{id}{?version}"));
        group.Links.Add("Items", Qualify("/{?ownerId,shared}"));
        group.Links.Add("QueryTemplate", Qualify("/query/template{?q}"));

        return group;
    }

    /// <summary>
    /// Used with shared dashboards and personal dashboards owned by the current user.
    /// </summary>
    [HttpGet]
    [Route("")]
    [Demand(Permission.Read, Verify = "Users can only read shared dashboards, and those that they own.")]
    public Microsoft.AspNetCore.Mvc.IActionResult GetMany()
    {
        // Filtering to shared and own dashboards happens in the Items override, which this base
        // helper enumerates.
        return GetManyEntities();
    }

    [HttpPost]
    [Route("")]
    [Demand(Permission.Write, Verify = "Users can only create shared dashboards or personally owned ones. The additional `Project` permission is required to create protected dashboards.")]
    public Microsoft.AspNetCore.Mvc.IActionResult Create()
    {
        return CreateEntity();
    }

    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.Read, Verify = "Users can only read shared dashboards, and those that they own.")]
    public Microsoft.AspNetCore.Mvc.IActionResult GetSingle(string id)
    {
        // The ownership check for a single dashboard lives in the LoadSingle override.
        return GetSingleEntity(id);
    }

    [HttpPut]
    [Route("{id}")]
    [Demand(Permission.Write, Verify = "Users can only update shared dashboards and those that they own. The additional `Project` permission is required to update protected dashboards.")]
    public Microsoft.AspNetCore.Mvc.IActionResult Update(string id)
    {
        return UpdateEntity(id);
    }

    [HttpDelete]
    [Route("{id}")]
    [Demand(Permission.Write, Verify = "Users can only remove shared dashboards and those that they own. The additional `Project` permission is required to remove protected dashboards.")]
    public Microsoft.AspNetCore.Mvc.IActionResult Remove(string id)
    {
        // The protection and ownership rules for removal are enforced in OnRemoving.
        return RemoveEntity(id);
    }

    [HttpGet]
    [Route("template")]
    [Demand(Permission.Write)]
    public Microsoft.AspNetCore.Mvc.IActionResult GetTemplate()
    {
        // The returned template is built by MakeTemplate, so it is pre-owned by the current user
        // when the principal is a User.
        return GetTemplateEntity();
    }

    [HttpGet]
    [Route("resources")]
    [Demand(Permission.Public)]
    public Microsoft.AspNetCore.Mvc.IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    [HttpGet]
    [Route("query/template")]
    [Demand(Permission.Write)]
    public IActionResult QueryToChartQuery([FromQuery] string q)
    {
        // A blank query or one that the slice parser rejects yields an empty ChartQueryPart with a
        // success response rather than an error, so callers must treat an empty result as nothing
        // to convert.
        if (string.IsNullOrWhiteSpace(q) ||
            !UserExpressionSyntax.ToSliceQuery(
                q,
                out var cols,
                out var where,
                out var groupBys,
                out var having,
                out var orderBys,
                out var limit))
            return Json(new ChartQueryPart(), false);

        // Each parsed column is a pair whose first item becomes the measurement value and whose
        // second item becomes its label.
        var queryPart = new ChartQueryPart
        {
            Measurements = cols
                .Select(col => new ColumnPart { Value = col.Item1, Label = col.Item2 })
                .ToList(),
            Where = where,
            GroupBy = groupBys.ToList(),
            Having = having,
            OrderBy = orderBys.ToList()
        };

        // The parsed limit is carried over as a nullable int, so an absent limit stays null on the
        // returned query.
        queryPart.Limit = limit == null ? null : (int?)limit;

        return Json(queryPart, false);
    }

    protected override bool LoadSingle(string id, out Dashboard document)
    {
        // Only a dashboard that the base has loaded is checked. An owner that differs from the
        // principal's on-behalf-of user, compared ordinally and ignoring case, gives 403; shared
        // dashboards (null owner) pass.
        if (!base.LoadSingle(id, out document)) return false;

        if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal dashboards are available.", HttpStatusCode.Forbidden);

        return true;
    }

    protected override IEnumerable<Dashboard> Items()
    {
        // At least one of ownerId or shared must be given, otherwise the request is a 400 rather
        // than a listing of everything.
        var ownerId = Request.Query["ownerId"];
        var shared = DefaultedBoolQuery("shared");

        if (string.IsNullOrEmpty(ownerId) && !shared)
            throw new BadRequestException("Only shared or personal dashboards can be requested.");

        var includeOwner = !string.IsNullOrEmpty(ownerId);
        // A supplied ownerId must pass RequireId<User>, and it must match the caller's
        // on-behalf-of user; asking for someone else's dashboards is a 403.
        if (includeOwner) RequireId<User>(ownerId);
        if (includeOwner && !((string)ownerId)!.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal dashboards can be requested.", HttpStatusCode.Forbidden);

        // Because && binds tighter than ||, the result is the union of the caller's own dashboards
        // and the shared ones. For example, ownerId=me&shared=true returns both kinds, while
        // shared=true alone returns only the ownerless ones.
        return base.Items().Where(d =>
               includeOwner && ((string)ownerId)!.Equals(d.OwnerId, StringComparison.OrdinalIgnoreCase) ||
               shared && d.OwnerId == null);
    }

    protected override void OnRemoving(Dashboard document)
    {
        // Protection is checked before ownership, so a protected personal dashboard of another
        // user reports the protection error first.
        if (document.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
            throw new BadRequestException("Only administrators and project owners can remove protected dashboards.", HttpStatusCode.Forbidden);

        if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal dashboards can be removed.", HttpStatusCode.Forbidden);
    }

    protected override DashboardEntity MakeTemplate()
    {
        var template = base.MakeTemplate();

        template.Title = "New Dashboard";
        // A principal that isn't a User gives a null owner, so its template describes a shared
        // dashboard.
        template.OwnerId = (CurrentPrincipal as User)?.Id;

        return template;
    }

    protected override DashboardEntity ToEntity(Dashboard document)
    {
        var entity = base.ToEntity(document);
        // The Self link embeds the current version, and a client that PUTs back to it triggers the
        // conflict check in ToExistingDocument.
        entity.Links["Self"] = Qualify("/{id}{?version}", new { id = document.Id, version = document.Version });
        entity.Title = document.Title;
        entity.OwnerId = document.OwnerId;
        entity.SignalExpression = SignalsController.MapToSignalExpressionPartOrNull(document.SignalExpression);
        entity.IsProtected = document.IsProtected;

        foreach (var chart in document.Charts)
        {
            // The nested DisplayStyle initializer has no new, so it sets properties on the
            // instance ChartPart already holds rather than creating one.
            var chartPart = new ChartPart
            {
                Id = chart.Id,
                Title = chart.Title,
                SignalExpression = SignalsController.MapToSignalExpressionPartOrNull(chart.SignalExpression),
                DisplayStyle =
                {
                    HeightRows = chart.DisplayStyle.HeightRows,
                    WidthColumns = chart.DisplayStyle.WidthColumns,
                },
                Description = chart.Description
            };

            entity.Charts.Add(chartPart);

            foreach (var chartQuery in chart.Queries)
            {
                var queryPart = new ChartQueryPart
                {
                    Id = chartQuery.Id,
                    Measurements = chartQuery.Measurements.Select(m => new ColumnPart { Value = m.Value, Label = m.Label }).ToList(),
                    SignalExpression = SignalsController.MapToSignalExpressionPartOrNull(chartQuery.SignalExpression),
                    GroupBy = chartQuery.GroupBy,
                    Having = chartQuery.Having,
                    Where = chartQuery.Where,
                    Limit = chartQuery.Limit,
                    OrderBy = chartQuery.OrderBy,
                };

                // Display-style settings are copied one by one onto the query part's existing
                // DisplayStyle object.
                chartPart.Queries.Add(queryPart);
                queryPart.DisplayStyle.Type = chartQuery.DisplayStyle.Type;
                queryPart.DisplayStyle.LineFillToZeroY = chartQuery.DisplayStyle.LineFillToZeroY;
                queryPart.DisplayStyle.LineShowMarkers = chartQuery.DisplayStyle.LineShowMarkers;
                queryPart.DisplayStyle.BarOverlaySum = chartQuery.DisplayStyle.BarOverlaySum;
                queryPart.DisplayStyle.SuppressLegend = chartQuery.DisplayStyle.SuppressLegend;
                queryPart.DisplayStyle.UseLogarithmicScale = chartQuery.DisplayStyle.UseLogarithmicScale;
                queryPart.DisplayStyle.Palette = chartQuery.DisplayStyle.Palette;
            }
        }

        return entity;
    }

    protected override Dashboard ToNewDocument(DashboardEntity entity)
    {
        // Ownership, protection and title are checked before the Dashboard is constructed.
        // ToExistingDocument then repeats its own checks and fills in the charts.
        if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal dashboards can be created.", HttpStatusCode.Forbidden);

        if (entity.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
            throw new BadRequestException("Only administrators and project owners can create protected dashboards.", HttpStatusCode.Forbidden);

        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A dashboard title is required.");

        var document = new Dashboard(entity.Title) { OwnerId = entity.OwnerId };
        ToExistingDocument(entity, document);
        return document;
    }

    protected override void ToExistingDocument(DashboardEntity entity, Dashboard document)
    {
        // Without the Project permission a caller can neither set the protected flag nor touch a
        // dashboard that is already protected, so removing protection also needs Project.
        if (!CurrentPrincipalHasPermission(Permission.Project))
        {
            if (entity.IsProtected)
                throw new BadRequestException("Only administrators and project owners can protect dashboards.", HttpStatusCode.Forbidden);

            if (document.IsProtected)
                throw new BadRequestException("The dashboard is protected and can be updated by administrators and project owners only.", HttpStatusCode.Forbidden);
        }

        // Both the incoming owner and the stored owner must be null or the caller's on-behalf-of
        // user. This stops a caller from moving a dashboard to, or taking one from, another user.
        if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase) ||
            document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal dashboards can be edited.", HttpStatusCode.Forbidden);

        // Personal to shared is allowed (the incoming owner is null), but shared to personal is
        // refused.
        if (entity.OwnerId != null && document.OwnerId == null)
            throw new BadRequestException("Shared dashboards cannot be converted into personal dashboards. If this is necessary, create a personal clone of the dashboard and remove the shared copy.");

        var ownerId = Normalize(entity.OwnerId);
        if (ownerId != null) RequireId<User>(ownerId);

        // Optimistic concurrency check: a version query value that parses as an int must equal the
        // stored version, or the request gets 409. For example, a client holding version 3 after
        // another edit produced version 4 is rejected. A missing, blank or non-numeric version
        // skips the check.
        if (Request.Query.TryGetValue("version", out var versionStr) &&
            !string.IsNullOrWhiteSpace(versionStr) &&
            int.TryParse(versionStr, out var version) && version != document.Version)
            throw new BadRequestException("The dashboard was edited by another user. Please undo and re-apply your changes.", HttpStatusCode.Conflict);

        // Only a document with a non-null Id has its version advanced; a document without an Id
        // keeps its version as constructed.
        if (document.Id != null) ++document.Version;

        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A dashboard title is required.");

        if (document.Id != null) ++document.Version;

        document.Title = entity.Title;
        document.OwnerId = ownerId;
        document.SignalExpression = SignalsController.MapToSignalExpressionOrNull(entity.SignalExpression);
        document.IsProtected = entity.IsProtected;

        // Every signal expression on the dashboard, its charts and its queries is gathered here
        // for the personal-signal check at the end.
        var signalExpressions = new List<SignalExpression>();

        if (document.SignalExpression != null) signalExpressions.Add(document.SignalExpression);

        // Charts are rebuilt from the request, so any stored chart or query not present in the
        // incoming model is dropped. Supplied ids are kept after Normalize, otherwise a new id is
        // generated, and each id then goes through RequireId.
        document.Charts.Clear();
        foreach (var chart in entity.Charts)
        {
            if (string.IsNullOrWhiteSpace(chart.Title)) throw new BadRequestException("A chart title is required.");

            Chart? documentChart;
            document.Charts.Add(documentChart = new Chart(Normalize(chart.Id) ?? DocumentSession.NewId<Chart>(), chart.Title));
            RequireId<Chart>(documentChart.Id);
            documentChart.SignalExpression = SignalsController.MapToSignalExpressionOrNull(chart.SignalExpression);
            // A missing display style is replaced with a default part on the incoming model
            // itself, so the copies below never dereference null.
            chart.DisplayStyle ??= new ChartDisplayStylePart();
            documentChart.DisplayStyle.HeightRows = chart.DisplayStyle.HeightRows;
            documentChart.DisplayStyle.WidthColumns = chart.DisplayStyle.WidthColumns;
            documentChart.Description = chart.Description;

            if (documentChart.SignalExpression != null) signalExpressions.Add(documentChart.SignalExpression);

            foreach (var chartQuery in chart.Queries)
            {
                ChartQuery? documentChartQuery;
                documentChart.Queries.Add(documentChartQuery = new ChartQuery(Normalize(chartQuery.Id) ?? DocumentSession.NewId<ChartQuery>()));
                RequireId<ChartQuery>(documentChartQuery.Id);

                // Measurements whose value normalizes to null are skipped silently, but one with a
                // value and no label throws. For example, a value of `count(*)` with an empty
                // label fails with an error naming `count(*)`. ToList runs the projection here, so
                // the error is raised during this assignment.
                documentChartQuery.Measurements = chartQuery.Measurements
                    .Where(m => Normalize(m.Value) != null)
                    .Select(m =>
                    {
                        if (Normalize(m.Label) == null)
                            throw new BadRequestException($"A label (`as`) is required for the value expression `{m.Value}`.");
                        return new Column(Normalize(m.Value)!, Normalize(m.Label)!);
                    })
                    .ToList();
                documentChartQuery.SignalExpression = SignalsController.MapToSignalExpressionOrNull(chartQuery.SignalExpression);
                documentChartQuery.Where = Normalize(chartQuery.Where);
                documentChartQuery.GroupBy = Normalize(chartQuery.GroupBy);
                documentChartQuery.Having = Normalize(chartQuery.Having);
                documentChartQuery.Limit = chartQuery.Limit;
                documentChartQuery.OrderBy = Normalize(chartQuery.OrderBy);
                // A missing query display style is defaulted on the incoming model the same way as
                // the chart's.
                chartQuery.DisplayStyle ??= new MeasurementDisplayStylePart();
                documentChartQuery.DisplayStyle.Type = chartQuery.DisplayStyle.Type;
                documentChartQuery.DisplayStyle.LineFillToZeroY = chartQuery.DisplayStyle.LineFillToZeroY;
                documentChartQuery.DisplayStyle.LineShowMarkers = chartQuery.DisplayStyle.LineShowMarkers;
                documentChartQuery.DisplayStyle.BarOverlaySum = chartQuery.DisplayStyle.BarOverlaySum;
                documentChartQuery.DisplayStyle.SuppressLegend = chartQuery.DisplayStyle.SuppressLegend;
                documentChartQuery.DisplayStyle.UseLogarithmicScale = chartQuery.DisplayStyle.UseLogarithmicScale;
                documentChartQuery.DisplayStyle.Palette = chartQuery.DisplayStyle.Palette;

                if (documentChartQuery.SignalExpression != null) signalExpressions.Add(documentChartQuery.SignalExpression);
            }
        }

        // The check runs only for a dashboard that IsShared reports as shared. Referenced signal
        // ids are deduplicated and each one is loaded; ids that fail to load yield null and are
        // dropped by the IsPersonal filter.
        if (document.IsShared())
        {
            var personalSignals = signalExpressions
                .SelectMany(e => e?.ReferencedSignalIds ?? Array.Empty<string>())
                .Distinct()
                .Select(signalId =>
                {
                    DocumentSession.TryLoad<Data.Signals.Signal>(signalId, out var signal);
                    return signal;
                })
                .Where(signal => signal?.IsPersonal() == true)
                .ToArray();

            if (personalSignals.Any())
            {
                // The Language helpers pick singular or plural wording from the count, so the
                // message reads correctly for one signal or several. Each title is wrapped in
                // backticks.
                var error = $"The {Language.Pluralize("signal", personalSignals.Length)} {Language.List(personalSignals.Select(s => "`" + s.Title + "`").ToArray())} {Language.Is(personalSignals.Length)} personal and cannot appear on a shared dashboard.";
                throw new BadRequestException(error);
            }
        }
    }

    /// <summary>
    /// Turning this on makes the base controller call the three audit hooks below around create,
    /// update and remove.
    /// </summary>
    protected override bool CanAuditEntity => true;

    /// <summary>
    /// The create audit stores the whole new document under Entity, with a message template
    /// carrying its title and id.
    /// </summary>
    protected override AuditOperation BeginAuditCreate(Dashboard document)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal,
            "Dashboard",
            "Create",
            add =>
            {
                add("Entity", document, true);
            },
            "Creating dashboard {Title} with id {DashboardId}", document.Title, document.Id);
    }

    /// <summary>
    /// The update audit stores both the before and after documents, so the audit log can show what
    /// changed. Its message identifies the dashboard only by the before id.
    /// </summary>
    protected override AuditOperation BeginAuditUpdate(Dashboard before, Dashboard after)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal,
            "Dashboard",
            "Update",
            add =>
            {
                add("EntityBefore", before, true);
                add("EntityAfter", after, true);
            },
            "Updating dashboard with id {DashboardId}", before.Id);
    }

    /// <summary>
    /// The remove audit stores the document as it was loaded, before removal, along with its title
    /// and id.
    /// </summary>
    protected override AuditOperation BeginAuditRemove(Dashboard document)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal,
            "Dashboard",
            "Remove",
            add =>
            {
                add("Entity", document, true);
            },
            "Removing dashboard {Title} with id {DashboardId}", document.Title, document.Id);
    }
}
